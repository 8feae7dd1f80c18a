/*
 * Keeps per-document, per-page and global state as files under the configured group-state folder,
 * so that every process sharing that folder can coordinate through it. A signal is an empty file
 * whose existence means "set". A cached result is written to a ".tmp" sibling and then moved to
 * its final name, and readers poll until that final file can be opened. Most public methods build
 * a path from the document ID, page number and name, time themselves with a statistics timer taken
 * from the kernel, and hand off to private helpers. The waiting helpers poll in fixed steps, call
 * checkForCancel on each round and throw TimeoutException when the budget runs out. The file also
 * holds an in-memory history of recent views, guarded by a lock, and two exception types.
 */
using NLog;
using Newtonsoft.Json;
using Ninject;
using MiveNia;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Collections;

namespace MiveNia.InternalApi.DocumentServices
{
	class FileSystemGroupStateRepository :
		IGroupStateRepository
	{
		private static Logger logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Supplies GroupStateFolder, the root under which every path in this class is built.
		/// </summary>
		private readonly IApplicationConfig applicationConfig;

		public FileSystemGroupStateRepository(IApplicationConfig applicationConfig)
		{
			this.applicationConfig = applicationConfig;
		}

		/// <summary>
		/// Returns true only when this call created the signal file. It returns false if the file
		/// already existed or if creation failed, and failures are logged at Info.
		/// </summary>
		private bool _SignalProperty(string signalFileName)
		{
			// Cheap early exit. The real claim is FileMode.CreateNew, which throws if another
			// caller created the file after this check, so at most one caller gets true.
			if (File.Exists(signalFileName))
				return false;

			try
			{
				// The body is empty because only the file's existence matters, and the stream is
				// closed at once.
				using (Stream outputFile = new FileStream(signalFileName, FileMode.CreateNew, FileAccess.Write))
				{
				}
			}
			catch (Exception ex)
			{
				string message = string.Format("Signalling '{0}' threw an exception", signalFileName);

				logger.Info(ex, message);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Polls every 100 ms and counts the sleeps, not wall-clock time. With 250 ms it checks at
		/// 250, 150 and 50, reaches -50 and throws after three checks. A zero or negative timeout
		/// throws without checking at all. Any exception from checkForCancel propagates out and
		/// ends the wait.
		/// </summary>
		private void _WaitForPropertyToSignal(string signalFileName, int timeoutMilliseconds, Action checkForCancel)
		{
			while (timeoutMilliseconds > 0)
			{
				if (File.Exists(signalFileName))
					return;

				if (checkForCancel != null)
					checkForCancel();

				const int portion = 100;
				Thread.Sleep(portion);
				timeoutMilliseconds -= portion;
			}

			throw new TimeoutException("Timeout error, waiting for value '" + signalFileName + "'");
		}

		private void _WaitForAnyPropertyToSignal(string[] signalFileNames, int timeoutMilliseconds, Action checkForCancel)
		{
			while (timeoutMilliseconds > 0)
			{
				bool found = false;
				// Every name is checked on each round because there is no short circuit, and one
				// existing file is enough to return.
				foreach (var signalFileName in signalFileNames)
					found |= File.Exists(signalFileName);

				if (found)
					return;

				if (checkForCancel != null)
					checkForCancel();

				const int portion = 100;
				Thread.Sleep(portion);
				timeoutMilliseconds -= portion;
			}

			// The names are joined with no separator in the message.
			throw new TimeoutException("Timeout error, waiting for values '" +
				string.Join("", signalFileNames) + "'");
		}

		private bool _PropertyIsSignaled(string signalFileName)
		{
			return File.Exists(signalFileName);
		}

		public bool SignalProperty(Document document, string signalName)
		{
			using (var timer = PccHandler.Kernel.Get<IStatisticsTimer>())
			{
				timer.Begin("Time|FileSystemGroupStateRepository|Document|SignalProperty");

				string signalFileName = GetSignalName(document, signalName);

				// The folder must exist before CreateNew can make the file, otherwise the create
				// throws and the signal reports false.
				CreateDocumentFolderIfNecessary(document);
				return _SignalProperty(signalFileName);
			}
		}

		public void WaitForPropertyToSignal(Document document, string signalName, int timeoutMilliseconds, Action checkForCancel)
		{
			using (var timer = PccHandler.Kernel.Get<IStatisticsTimer>())
			{
				timer.Begin("Time|FileSystemGroupStateRepository|Document|WaitForPropertyToSignal");

				string filename = GetSignalName(document, signalName);
				// Waiting does not create the folder. A missing folder simply reads as "not yet
				// signalled" until the timeout.
				_WaitForPropertyToSignal(filename, timeoutMilliseconds, checkForCancel);
			}
		}

		public void WaitForAnyPropertyToSignal(Document document, string[] signalNames, int timeoutMilliseconds, Action checkForCancel)
		{
			using (var timer = PccHandler.Kernel.Get<IStatisticsTimer>())
			{
				timer.Begin("Time|FileSystemGroupStateRepository|Document|WaitForAnyPropertyToSignal");

				// Each name is mapped to its document-level signal path.
				string[] filenames = signalNames.Select((signalName) => GetSignalName(document, signalName)).ToArray();
				_WaitForAnyPropertyToSignal(filenames, timeoutMilliseconds, checkForCancel);
			}
		}

		public bool PropertyIsSignaled(Document document, string signalName)
		{
			using (var timer = PccHandler.Kernel.Get<IStatisticsTimer>())
			{
				timer.Begin("Time|FileSystemGroupStateRepository|Document|PropertyIsSignaled");

				string filename = GetSignalName(document, signalName);
				return _PropertyIsSignaled(filename);
			}
		}

		public bool SignalProperty(Page page, string signalName)
		{
			using (var timer = PccHandler.Kernel.Get<IStatisticsTimer>())
			{
				timer.Begin("Time|FileSystemGroupStateRepository|Page|SignalProperty");

				string signalFileName = GetSignalName(page, signalName);

				// Page signals live inside the owning document's folder, so that folder is
				// created.
				CreateDocumentFolderIfNecessary(page.Document);
				return _SignalProperty(signalFileName);
			}
		}

		public void WaitForPropertyToSignal(Page page, string signalName, int timeoutMilliseconds, Action checkForCancel)
		{
			using (var timer = PccHandler.Kernel.Get<IStatisticsTimer>())
			{
				timer.Begin("Time|FileSystemGroupStateRepository|Page|WaitForPropertyToSignal");

				string filename = GetSignalName(page, signalName);
				_WaitForPropertyToSignal(filename, timeoutMilliseconds, checkForCancel);
			}
		}

		public bool PropertyIsSignaled(Page page, string signalName)
		{
			using (var timer = PccHandler.Kernel.Get<IStatisticsTimer>())
			{
				timer.Begin("Time|FileSystemGroupStateRepository|Page|PropertyIsSignaled");

				string filename = GetSignalName(page, signalName);
				return _PropertyIsSignaled(filename);
			}
		}

		/// <summary>
		/// UTF-8 encodes the value and writes it only if neither the final file nor its ".tmp"
		/// exists, so the first writer wins.
		/// </summary>
		public void WriteStringIfNull(Document document, string name, string value)
		{
			using (Stream stream = new MemoryStream(UTF8Encoding.UTF8.GetBytes(value)))
				this.WriteCachedResultFile(document, name, stream);
		}

		/// <summary>
		/// Replaces any existing value instead of keeping the first one.
		/// </summary>
		public void WriteStringAlways(Document document, string name, string value)
		{
			using (Stream stream = new MemoryStream(UTF8Encoding.UTF8.GetBytes(value)))
				this.WriteCachedResultFileAlways(document, name, stream);
		}

		/// <summary>
		/// A null stream gives null, which is what a zero timeout returns for a missing file. The
		/// buffer is sized to the whole stream and decoded as UTF-8.
		/// </summary>
		private string _ReadString(Stream cachedResult)
		{
			if (cachedResult == null)
				return null;

			byte[] buffer = new byte[cachedResult.Length];
			cachedResult.Read(buffer, 0, buffer.Length);
			return System.Text.UTF8Encoding.UTF8.GetString(buffer);
		}

		public string ReadString(Document document, string name, int timeoutMilliseconds, Action checkForCancel)
		{
			// A using block tolerates a null stream, so the null result passes through to
			// _ReadString.
			using (Stream cachedResult = this.OpenCachedResultFile(document, name, timeoutMilliseconds, checkForCancel))
				return _ReadString(cachedResult);
		}

		public bool StringIsAvailable(Document document, string name)
		{
			return this.CachedResultFileIsAvailable(document, name);
		}

		public void DeleteString(Document document, string name, int timeoutMilliseconds)
		{
			this.DeleteCacheFile(document, name, timeoutMilliseconds);
		}

		public void WriteStringIfNull(Page page, string name, string value)
		{
			using (Stream stream = new MemoryStream(UTF8Encoding.UTF8.GetBytes(value)))
				this.WriteCachedResultFile(page, name, stream);
		}

		public string ReadString(Page page, string name, int timeoutMilliseconds, Action checkForCancel)
		{
			using (Stream cachedResult = this.OpenCachedResultFile(page, name, timeoutMilliseconds, checkForCancel))
				return _ReadString(cachedResult);
		}

		public bool StringIsAvailable(Page page, string name)
		{
			return this.CachedResultFileIsAvailable(page, name);
		}

		/// <summary>
		/// Global values sit directly in the group-state folder, so no document folder is created.
		/// </summary>
		public void WriteStringIfNull(string name, string value)
		{
			using (Stream stream = new MemoryStream(UTF8Encoding.UTF8.GetBytes(value)))
				this.WriteCachedResultFile(name, stream);
		}

		public void WriteStringAlways(string name, string value)
		{
			using (Stream stream = new MemoryStream(UTF8Encoding.UTF8.GetBytes(value)))
				this.WriteCachedResultFileAlways(name, stream);
		}

		public string ReadString(string name, int timeoutMilliseconds, Action checkForCancel)
		{
			using (Stream cachedResult = this.OpenCachedResultFile(name, timeoutMilliseconds, checkForCancel))
				return _ReadString(cachedResult);
		}

		public bool StringIsAvailable(string name)
		{
			return this.CachedResultFileIsAvailable(name);
		}

		/// <summary>
		/// Copies the input, from its current position, into "&lt;name&gt;.tmp", opened with
		/// CreateNew and no sharing. It then renames that file to the final name, so readers only
		/// ever see a complete file. Any failure is logged at Info and swallowed, and the caller
		/// gets no error.
		/// </summary>
		private void _WriteCachedResultFile(string fullFileName, Stream inputFile)
		{
			string fullFileNameTmp = string.Format("{0}.tmp", fullFileName);

			try
			{
				// CreateNew throws if a ".tmp" already exists, so a concurrent writer's temporary
				// file makes this write fail and be logged.
				using (Stream outputFile = new FileStream(fullFileNameTmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
				{
					inputFile.CopyTo(outputFile);
				}
				// File.Move does not overwrite, so the final file must not exist at this point.
				File.Move(fullFileNameTmp, fullFileName);
			}
			catch (Exception ex)
			{
				string message = string.Format("Writing a cached result file '{0}' threw an exception", fullFileName);

				logger.Info(ex, message);
			}
		}

		/// <summary>
		/// Skips quietly when a write is in progress (the ".tmp" exists, logged at Debug) or
		/// already finished (the final file exists, logged at Info).
		/// </summary>
		private void _WriteCachedResultFileIfNull(string fullFileName, Stream inputFile)
		{
			string tempFile = string.Format("{0}.tmp", fullFileName);
			if (File.Exists(tempFile))
			{
				logger.Debug("Temporary Cached result file, '{0}', already exists.", tempFile);
				return;
			}
			if (File.Exists(fullFileName))
			{
				logger.Info("Cached result file, '{0}', already exists.", fullFileName);
				return;
			}

			_WriteCachedResultFile(fullFileName, inputFile);
		}

		/// <summary>
		/// The existing final file is deleted first because the move cannot replace it. Between the
		/// delete and the move, readers see no file and keep polling.
		/// </summary>
		private void _WriteCachedResultFileAlways(string fullFileName, Stream inputFile)
		{
			string tempFile = string.Format("{0}.tmp", fullFileName);
			if (File.Exists(fullFileName))
				File.Delete(fullFileName);
			_WriteCachedResultFile(fullFileName, inputFile);
		}

		/// <summary>
		/// Polls every 50 ms and returns a read-shared stream, which the caller must dispose. Open
		/// failures are logged at Warn and retried. With a timeout of 0 the loop runs once without
		/// sleeping and returns null instead of throwing, which works as a non-blocking probe. With
		/// 120 it checks at 120, 70 and 20, then throws. A negative timeout returns null without
		/// checking.
		/// </summary>
		private Stream _OpenCachedResultFile(string fullFileName, int timeoutMilliseconds, Action checkForCancel)
		{
			int remainingTime = timeoutMilliseconds;
			while (remainingTime >= 0)
			{
				if (File.Exists(fullFileName))
					try
					{
						return new FileStream(fullFileName, FileMode.Open, FileAccess.Read, FileShare.Read);
					}
					catch (Exception ex)
					{
						string message = string.Format("Opening a cached result file '{0}' threw an exception", fullFileName);
						logger.Warn(ex, message);
					}

				if (checkForCancel != null)
					checkForCancel();

				int portion = 50;
				// No sleep on the single pass made with a zero timeout.
				if (timeoutMilliseconds > 0)
					Thread.Sleep(portion);
				remainingTime -= portion;
			}

			if (timeoutMilliseconds > 0)
				throw new TimeoutException("Timeout error, waiting for cached result file '" + fullFileName + "'");
			return null;
		}

		/// <summary>
		/// "Available" means the file exists and can be opened for shared reading right now. Any
		/// open failure counts as not available, and the test stream is closed immediately.
		/// </summary>
		private bool _CachedResultFileIsAvailable(string fullFileName)
		{
			if (!File.Exists(fullFileName))
				return false;

			try
			{
				using (Stream result = new FileStream(fullFileName, FileMode.Open, FileAccess.Read, FileShare.Read))
					return true;
			}
			catch
			{
				//FileNotFoundException, IOException
			}
			return false;
		}

		public void WriteCachedResultFile(Document document, string name, Stream inputFile)
		{
			using (var timer = PccHandler.Kernel.Get<IStatisticsTimer>())
			{
				timer.Begin("Time|FileSystemGroupStateRepository|Document|WriteCachedResultFile");

				CreateDocumentFolderIfNecessary(document);
				string fullFileName = GetCachedResultFileName(document, name);
				// Write-once: a value that already exists is left as it is.
				_WriteCachedResultFileIfNull(fullFileName, inputFile);
			}
		}

		public void WriteCachedResultFileAlways(Document document, string name, Stream inputFile)
		{
			using (var timer = PccHandler.Kernel.Get<IStatisticsTimer>())
			{
				timer.Begin("Time|FileSystemGroupStateRepository|Document|WriteCachedResultFileAlways");

				CreateDocumentFolderIfNecessary(document);
				string fullFileName = GetCachedResultFileName(document, name);
				_WriteCachedResultFileAlways(fullFileName, inputFile);
			}
		}

		public Stream OpenCachedResultFile(Document document, string name, int timeoutMilliseconds, Action checkForCancel)
		{
			string fullFileName = GetCachedResultFileName(document, name);
			return _OpenCachedResultFile(fullFileName, timeoutMilliseconds, checkForCancel);
		}

		public bool CachedResultFileIsAvailable(Document document, string name)
		{
			using (var timer = PccHandler.Kernel.Get<IStatisticsTimer>())
			{
				timer.Begin("Time|FileSystemGroupStateRepository|Document|CachedResultFileIsAvailable");

				string fullFileName = GetCachedResultFileName(document, name);
				return _CachedResultFileIsAvailable(fullFileName);
			}
		}

		/// <summary>
		/// Returns at once if neither the final file nor its ".tmp" exists. Otherwise it retries
		/// deleting both every 20 ms until one pass succeeds. With 50 it tries at 50, 30 and 10
		/// before throwing, and with 0 it tries once.
		/// </summary>
		private void DeleteCacheFile(Document document, string name, int timeoutMilliseconds)
		{
			using (var timer = PccHandler.Kernel.Get<IStatisticsTimer>())
			{
				timer.Begin("Time|FileSystemGroupStateRepository|Document|DeleteCacheFile");

				string fullFileName = GetCachedResultFileName(document, name);
				string fullFileNameTmp = string.Format("{0}.tmp", fullFileName);
				if (!File.Exists(fullFileName) && !File.Exists(fullFileNameTmp))
					return;

				int remainingTime = timeoutMilliseconds;
				while (remainingTime >= 0)
				{
					try
					{
						// File.Delete does not throw for a missing file, so a pass succeeds even
						// when only one of the two exists.
						File.Delete(fullFileNameTmp);
						File.Delete(fullFileName);
						return;
					}
					catch
					{
						// Ignore the exception
						//FileIOPermission, DirectoryNotFoundException, FileNotFoundException, IOException, SecurityException, UnauthorizedAccessException
					}

					int portion = 20;
					Thread.Sleep(portion);
					remainingTime -= portion;
				}

				throw new TimeoutException("Timeout error, waiting to delete cached result file '" + fullFileName + "'");
			}
		}

		public void WriteCachedResultFile(Page page, string name, Stream inputFile)
		{
			using (var timer = PccHandler.Kernel.Get<IStatisticsTimer>())
			{
				timer.Begin("Time|FileSystemGroupStateRepository|Page|WriteCachedResultFile");

				// Page cached results are stored in the document folder as
				// "Page_<n>_CachedResultFile_<name>".
				CreateDocumentFolderIfNecessary(page.Document);
				string fullFileName = GetCachedResultFileName(page, name);
				_WriteCachedResultFileIfNull(fullFileName, inputFile);
			}
		}

		public Stream OpenCachedResultFile(Page page, string name, int timeoutMilliseconds, Action checkForCancel)
		{
			using (var timer = PccHandler.Kernel.Get<IStatisticsTimer>())
			{
				timer.Begin("Time|FileSystemGroupStateRepository|Page|OpenCachedResultFile");


				string fullFileName = GetCachedResultFileName(page, name);
				return _OpenCachedResultFile(fullFileName, timeoutMilliseconds, checkForCancel);
			}
		}

		public bool CachedResultFileIsAvailable(Page page, string name)
		{
			using (var timer = PccHandler.Kernel.Get<IStatisticsTimer>())
			{
				timer.Begin("Time|FileSystemGroupStateRepository|Page|CachedResultFileIsAvailable");
				string fullFileName = GetCachedResultFileName(page, name);
				return _CachedResultFileIsAvailable(fullFileName);
			}
		}

		public void WriteCachedResultFile(string name, Stream inputFile)
		{
			using (var timer = PccHandler.Kernel.Get<IStatisticsTimer>())
			{
				timer.Begin("Time|FileSystemGroupStateRepository|Page|WriteCachedResultFile");

				string fullFileName = GetCachedResultFileName(name);
				_WriteCachedResultFileIfNull(fullFileName, inputFile);
			}
		}

		public void WriteCachedResultFileAlways(string name, Stream inputFile)
		{
			using (var timer = PccHandler.Kernel.Get<IStatisticsTimer>())
			{
				timer.Begin("Time|FileSystemGroupStateRepository|Page|WriteCachedResultFileAlways");

				string fullFileName = GetCachedResultFileName(name);
				_WriteCachedResultFileAlways(fullFileName, inputFile);
			}
		}

		public Stream OpenCachedResultFile(string name, int timeoutMilliseconds, Action checkForCancel)
		{
			using (var timer = PccHandler.Kernel.Get<IStatisticsTimer>())
			{
				timer.Begin("Time|FileSystemGroupStateRepository|Page|OpenCachedResultFile");


				string fullFileName = GetCachedResultFileName(name);
				return _OpenCachedResultFile(fullFileName, timeoutMilliseconds, checkForCancel);
			}
		}

		public bool CachedResultFileIsAvailable(string name)
		{
			using (var timer = PccHandler.Kernel.Get<IStatisticsTimer>())
			{
				timer.Begin("Time|FileSystemGroupStateRepository|Page|CachedResultFileIsAvailable");
				string fullFileName = GetCachedResultFileName(name);
				return _CachedResultFileIsAvailable(fullFileName);
			}
		}

		/// <summary>
		/// Each subdirectory of the group-state root is a document folder named by its DocumentID,
		/// so the folder names are returned as session IDs. A missing root gives an empty sequence.
		/// </summary>
		public IEnumerable<string> GetAllViewingSessionIds()
		{
			if (Directory.Exists(applicationConfig.GroupStateFolder))
				return Directory.EnumerateDirectories(applicationConfig.GroupStateFolder).
					Cast<string>().Select(fullPath => Path.GetFileName(fullPath));
			return new string[0];
		}

		/// <summary>
		/// Uses the document folder's UTC creation time. Any exception yields null.
		/// </summary>
		public DateTime? GetDocumentCreationTime(Document document)
		{
			try
			{
				return Directory.GetCreationTimeUtc(
				GetDocumentFolderName(document));
			}
			catch (Exception)
			{
				return null;
			}
		}

		public void DeleteViewingSessionAndDocument(Document document, string lastFileToDelete)
		{
			using (var timer = PccHandler.Kernel.Get<IStatisticsTimer>())
			{
				timer.Begin("Time|FileSystemGroupStateRepository|Document|DeleteViewingSessionAndDocument");

				// The name is turned into the document-level cached-result path so that it can be
				// compared with the enumerated full paths.
				lastFileToDelete = GetCachedResultFileName(document, lastFileToDelete);

				logger.Info("Deleting viewing session and document {0}", document.DocumentID);

				// Deletes every other file, then the named file, then the folder. That file
				// therefore stays present until the rest are gone. Nothing is caught here: a
				// missing folder or a file that cannot be deleted throws, and the non-recursive
				// Directory.Delete throws if any file appeared meanwhile.
				string folderName = this.GetDocumentFolderName(document);
				// Delete files first
				foreach (string fileName in Directory.EnumerateFiles(folderName).ToArray())
					if (fileName != lastFileToDelete)
						File.Delete(fileName);

				// Attempt delete file last (might not exist in some clients)
				if (File.Exists(lastFileToDelete))
					File.Delete(lastFileToDelete);

				// Then attempt delete the folder
				Directory.Delete(folderName);
			}
		}

		/// <summary>
		/// Removes only page cached results. The trailing "*" in the pattern also matches their
		/// ".tmp" files. Page signals and document-level files are kept.
		/// </summary>
		public void DeleteDocumentContents(Document document)
		{
			using (var timer = PccHandler.Kernel.Get<IStatisticsTimer>())
			{
				timer.Begin("Time|FileSystemGroupStateRepository|Document|DeleteDocumentContents");

				logger.Info("Deleting cached page content {0}", document.DocumentID);

				// Delete files first     
				foreach (string fileName in Directory.EnumerateFiles(this.GetDocumentFolderName(document), "Page_*_CachedResultFile*")
				.ToArray())
					File.Delete(fileName);
			}
		}

		/// <summary>
		/// Shares one time budget between two phases. First it waits in 20 ms steps until the file
		/// is available, and returns false if it never becomes available. Then it retries the
		/// delete with whatever time remains, returning true on success or throwing on timeout.
		/// With 30 ms and no file present, it sleeps to 10 and then to -10, and returns false.
		/// Neither phase calls back for cancellation.
		/// </summary>
		public bool DeleteCachedPage(Page page, string name, int timeoutMilliseconds)
		{
			using (var timer = PccHandler.Kernel.Get<IStatisticsTimer>())
			{
				timer.Begin("Time|FileSystemGroupStateRepository|Page|DeleteWriteCachedResultFile");
				string fullFileName = GetCachedResultFileName(page, name);

				int remainingTime = timeoutMilliseconds;
				const int portion = 20;

				while (!this.CachedResultFileIsAvailable(page, name))
				{
					Thread.Sleep(portion);
					remainingTime -= portion;
					if (remainingTime < 0)
					{
						logger.Info("Not Detected: {0}", fullFileName);
						return false;
					}
				}

				while (remainingTime >= 0)
				{
					try
					{
						File.Delete(fullFileName);
						logger.Trace("Deleted: {0}", fullFileName);
						return true;
					}
					catch
					{
						logger.Trace("Deleted Try Failed: {0}", fullFileName);
						//SecurityException, FileNotFoundException, DirectoryNotFoundException, IOException,  UnauthorizedAccessException
					}

					Thread.Sleep(portion);
					remainingTime -= portion;
				}
				throw new TimeoutException("Timeout error, waiting to delete cached result file '" + fullFileName + "'");
			}
		}

		/// <summary>
		/// A missing file is only logged. The delete still runs, and because deleting a missing
		/// file does not throw, it returns true.
		/// </summary>
		public bool DeleteSignalPage(Page page, string signalName, int timeoutMilliseconds)
		{
			using (var timer = PccHandler.Kernel.Get<IStatisticsTimer>())
			{
				timer.Begin("Time|FileSystemGroupStateRepository|Page|DeleteSignalProperty");

				string fullFileName = GetSignalName(page, signalName);

				if (!File.Exists(fullFileName))
					logger.Info("Not Detected: {0}", fullFileName);

				// Retries are limited by both time and count. Counting down from 4 to 0 allows
				// five attempts, so with 1000 ms it throws after five failures, about 100 ms. With
				// 30 ms the time runs out first, after two attempts.
				int totalAttempts = 4;
				int remainingTime = timeoutMilliseconds;
				while (remainingTime >= 0 && totalAttempts >= 0)
				{
					try
					{
						File.Delete(fullFileName);
						// throws: SecurityException, FileNotFoundException,
						// DirectoryNotFoundException, PathTooLongException, IOException,
						// UnauthorizedAccessException
						logger.Trace("Deleted: {0}", fullFileName);
						return true;
					}
					catch
					{
						logger.Trace("Deleted Try Failed : {0}", fullFileName);
					}

					int portion = 20;
					Thread.Sleep(portion);
					remainingTime -= portion;

					totalAttempts--;
				}

				throw new TimeoutException("Timeout error, waiting to delete signal file '" + fullFileName + "'");
			}
		}

		/// <summary>
		/// Returns the full path when the file exists and can be opened for shared reading,
		/// otherwise null.
		/// </summary>
		public string CachedResultFileExists(Page page, string name)
		{
			using (var timer = PccHandler.Kernel.Get<IStatisticsTimer>())
			{
				timer.Begin("Time|FileSystemGroupStateRepository|Page|CachedResultFileExists");
				string fullFileName = GetCachedResultFileName(page, name);
				if (!File.Exists(fullFileName))
					return null; // It was easier to work with null, instead of changing lots of other stuff to bool then change it again
				try
				{
					using (Stream cachedResult = new FileStream(fullFileName, FileMode.Open, FileAccess.Read, FileShare.Read))
						return fullFileName;
				}
				catch
				{
					//FileNotFoundException, IOException
				}
				return null;
			}
		}
		/// <summary>
		/// For example, document "abc" maps to "&lt;root&gt;/abc".
		/// </summary>
		private string GetDocumentFolderName(Document document)
		{
			return Path.Combine(applicationConfig.GroupStateFolder, document.DocumentID);
		}

		private string GetPageFileName(Page page)
		{
			// Page 0 of document "abc" gives the prefix "<root>/abc/Page_0", and every page file
			// name starts with it.
			return Path.Combine(GetDocumentFolderName(page.Document), "Page_" + page.ZeroBasedPageNumber.ToString());
		}

		private string GetGlobalBaseFileName()
		{
			// Global files share the "<root>/Global" prefix instead of a document folder.
			return Path.Combine(applicationConfig.GroupStateFolder, "Global");
		}
		private string GetSignalName(Document document, string signalName)
		{
			return Path.Combine(GetDocumentFolderName(document), "Signal_" + signalName);
		}

		private string GetSignalName(Page page, string signalName)
		{
			// Page signals are "Page_<n>_Signal_<name>", which the page cached-result delete
			// pattern does not match.
			return GetPageFileName(page) + "_Signal_" + signalName;
		}

		private string GetCachedResultFileName(Page page, string name)
		{
			return GetPageFileName(page) + "_CachedResultFile_" + name;
		}

		private string GetCachedResultFileName(string name)
		{
			// Only global cached results get a ".txt" extension.
			return GetGlobalBaseFileName() + "_CachedResultFile_" + name + ".txt";
		}

		private string GetCachedResultFileName(Document document, string name)
		{
			return Path.Combine(GetDocumentFolderName(document), "Document_CachedResultFile_" + name);
		}

		private void CreateDocumentFolderIfNecessary(Document document)
		{
			// CreateDirectory does nothing when the folder already exists, so this is safe to call
			// before every write.
			Directory.CreateDirectory(GetDocumentFolderName(document));
		}
	}

	/// <summary>
	/// An immutable record of one view. The DocumentId argument is stored as ViewingSessionId.
	/// Equals is not overridden, so two records with equal values are still distinct set members.
	/// </summary>
	class HistoricalViewingSessionData
	{
		public HistoricalViewingSessionData(string DocumentId, DateTime UtcTimeOfView, string ExternalId)
		{
			this.ViewingSessionId = DocumentId;
			this.ExternalId = ExternalId;
			this.UtcTimeOfView = UtcTimeOfView;
		}

		public DateTime UtcTimeOfView { get; private set; }

		public string ExternalId { get; private set; }

		public string ViewingSessionId { get; private set; }
	}

	class PasswordProtectedDocumentException : Exception
	{
		public PasswordProtectedDocumentException() { }
		public PasswordProtectedDocumentException(string message) : base(message) { }
		public PasswordProtectedDocumentException(string message, Exception inner) : base(message, inner) { }
	}

	/// <summary>
	/// An in-memory history of views, kept only for the life of this instance. Every access to the
	/// set goes through the lock on mutex.
	/// </summary>
	class RecentDocumentRepository : IRecentDocumentRepository
	{
		private static Logger logger = LogManager.GetCurrentClassLogger();

		object mutex = new object();

		HashSet<HistoricalViewingSessionData> recentDocuments =
		new HashSet<HistoricalViewingSessionData>();

		public void AddRecentDocument(HistoricalViewingSessionData document)
		{
			lock (mutex)
				recentDocuments.Add(document);
		}

		/// <summary>
		/// The range is inclusive at both ends. Matches are copied under the lock, and the result
		/// objects are built from that copy after the lock is released.
		/// </summary>
		public IEnumerable<HistoricalViewingSession> GetRecentDocuments(DateTime earliestViewUtcTime, DateTime lastViewUtcTime)
		{
			List<HistoricalViewingSessionData> filteredDocuments = new List<HistoricalViewingSessionData>();
			lock (mutex)
			{
				foreach (var document in recentDocuments)
				{
					if (document.UtcTimeOfView >= earliestViewUtcTime &&
						document.UtcTimeOfView <= lastViewUtcTime)
						filteredDocuments.Add(document);
				}
			}

			// The above filter has been run within the mutex, and we should exit the mutex as quickly as possible
			// outside the mutex is the expensive string conversion, and the time order sorting
			// and copying that into an array of HistoricalViewingSession objects

			// This is faster than using LINQ
			HistoricalViewingSession[] results = new HistoricalViewingSession[filteredDocuments.Count];
			for (int i = 0; i < results.Length; i++)
			{
				HistoricalViewingSession historicalViewingSession = new HistoricalViewingSession();
				historicalViewingSession.viewingSessionId = filteredDocuments[i].ViewingSessionId;
				historicalViewingSession.externalId = filteredDocuments[i].ExternalId;
				// The "o" format gives culture-independent ISO 8601 round-trip text.
				historicalViewingSession.startTime = filteredDocuments[i].UtcTimeOfView.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
				results[i] = historicalViewingSession;
			}

			return results;
		}

		/// <summary>
		/// Removes entries strictly older than the cutoff, so an entry exactly at the cutoff is
		/// kept. Both counts are read under the lock, so the logged difference is exactly what this
		/// call removed.
		/// </summary>
		public void RemoveOldDocuments(DateTime cutoffUtcTime)
		{
			int beforeCount, afterCount;
			lock (mutex)
			{
				beforeCount = recentDocuments.Count;

				recentDocuments.RemoveWhere((document) => document.UtcTimeOfView < cutoffUtcTime);
				afterCount = recentDocuments.Count;
			}

			if (beforeCount != afterCount)
				logger.Info("Removed {0} recent documents from the history.", beforeCount - afterCount);
		}
	}


	class ResourceNotUsableException : Exception
	{
		public ResourceNotUsableException(string message) : base(message) { }
		public ResourceNotUsableException(string message, Exception inner) : base(message, inner) { }

		/// <summary>
		/// The code string that goes with this exception.
		/// </summary>
		public static string ErrorCode { get { return "ResourceNotUsable"; } }
	}
}
