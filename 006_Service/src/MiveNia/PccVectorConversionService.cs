/*
 * Sends page conversion, document attribute and status requests as JSON POSTs to the vector
 * conversion service, whose base address comes from the application config, and builds the names
 * of the files those conversions produce. Each conversion reads the session's creation properties
 * and builds a request. It turns an absolute deadline into a per-request timeout and sends the
 * request through IssueRequest, which retries refused or reset connections. It then renames the
 * temp file named in the request's dest to its final intermediate name. All such files live under
 * a per-instance folder, split by document ID, which DeleteCachedFiles removes. Every call also
 * carries tracing headers built from the logging task context and this process's ID.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using CommonCode;
using Newtonsoft.Json;
using Ninject;
using NLog;
using Service.Domain;
using Service.Infrastructure;
using ServiceHost.HttpHandlers.MiveNia;

namespace MiveNia
{
	internal class PccVectorConversionService : IPccVectorConversionService, IPccBaseConversionService
	{
		private static Logger logger = LogManager.GetCurrentClassLogger();

		#region Member Variable Declarations

		private readonly IApplicationConfig applicationConfig;
		private readonly IRunningInstanceStateRepository runningInstanceStateRepository;
		private readonly IViewingSessionPropertiesRepository viewingSessionPropertiesRepository;
		private string tempFolder;

		#endregion

		#region Construction/Disposal/Initialization

		public PccVectorConversionService(IViewingSessionPropertiesRepository viewingSessionPropertiesRepository, IApplicationConfig applicationConfig, IRunningInstanceStateRepository runningInstanceStateRepository)
		{
			this.applicationConfig = applicationConfig;
			this.runningInstanceStateRepository = runningInstanceStateRepository;
			this.viewingSessionPropertiesRepository = viewingSessionPropertiesRepository;
			// Each instance gets its own fresh GUID subfolder of ConversionServiceTempFolder, so
			// instances do not share page files; every file name built below sits under it.
			tempFolder = Path.Combine(this.applicationConfig.ConversionServiceTempFolder, Guid.NewGuid().ToString("D"));
		}

		#endregion

		#region Internal HTTP Request Methods

		/// <summary>
		/// Wraps IssueRequest_Internal in a retry loop. A WebException or IOException is retried
		/// only when its inner exception, or that exception's own inner exception, is a
		/// SocketException with one of the two codes below. In that case it waits 300 ms and tries
		/// again until the stopwatch passes InternalOperationTimeout, after which the last
		/// exception propagates; any other failure is rethrown at once. Each attempt reuses the
		/// same timeoutMilliseconds, so the total time spent can exceed it.
		/// </summary>
		private string IssueRequest(string uriString, string jsonBody, int timeoutMilliseconds = 0)
		{
			string returnResult = null;
			bool retryRequest = true;
			Stopwatch sw = new Stopwatch();
			sw.Start();
			while (retryRequest)
			{
				try
				{
                    // Cleared before each attempt so that only the catch path below can start
                    // another iteration.
                    retryRequest = false;
					returnResult = IssueRequest_Internal(uriString, jsonBody, timeoutMilliseconds);
                    
                }
                catch (Exception exc)
				{
					if (exc is System.Net.WebException || exc is System.IO.IOException)
					{
						var innerException = exc.InnerException as System.Net.Sockets.SocketException;
						if (innerException == null && exc.InnerException != null)
						{
							// The socket error may be wrapped one level deeper, so the inner
							// exception's own inner exception is checked as well.
							innerException = exc.InnerException.InnerException as System.Net.Sockets.SocketException;
						}
						if (innerException != null)
						{
							// Connection refused
							if ( innerException.ErrorCode == 10061
								// Connection was forcefully closed remotely
								|| innerException.ErrorCode == 10054)
							{
								// Elapsed time counts from the first attempt and includes the 300
								// ms sleeps, so with an InternalOperationTimeout of 1000 the
								// refusals are retried for about one second.
								if (sw.ElapsedMilliseconds > applicationConfig.InternalOperationTimeout)
								{
									throw;
								}
								else
								{
                                    System.Threading.Thread.Sleep(300);
                                    retryRequest = true;
									continue;
								}
							}
							throw;
						}
						throw;
					}
					throw;
				}
			}
			return returnResult;
		}

		/// <summary>
		/// Performs one POST without retry. The relative path is appended to
		/// VectorConversionServicerUri, the JSON is written as UTF-8 without a byte order mark, and
		/// the whole response body is read and returned as a string. BeginRequest is logged before
		/// sending and EndRequest only after a successful read, so a failed call leaves no end
		/// entry. HttpWebRequest throws WebException for error status codes, and IssueRequest
		/// inspects that exception.
		/// </summary>
		private string IssueRequest_Internal(string uriString, string jsonString, int timeoutMilliseconds)
		{
			HttpWebRequest request = null;
			string responseString = null;

			Uri rawUri = new Uri(applicationConfig.VectorConversionServicerUri + uriString);

			var relativePath = uriString;

			logger.BeginRequest("POST", relativePath, rawUri.Port, "VCS");

			request = (HttpWebRequest)WebRequest.Create(rawUri);
			// Endpoint binding goes through RequestUtil.OnlyAllowIPv4Connections, set on the
			// ServicePoint that carries this request.
			request.ServicePoint.BindIPEndPointDelegate = Service.Infrastructure.RequestUtil.OnlyAllowIPv4Connections;
			request.Method = "POST";
			request.ContentType = "application/json;charset=utf-8";

			// Tracing headers: the current Gid and task ID from NlogExtensions, plus drarivanName
			// and the process ID held in drarivanPid.
			request.Headers.Add(string.Format("Drarivan-Gid:{0}", NlogExtensions.GetGid()));
			request.Headers.Add(string.Format("Drarivan-Parent-Name:{0}", drarivanName));
			request.Headers.Add(string.Format("Drarivan-Parent-Pid:{0}", drarivanPid));
			request.Headers.Add(string.Format("Drarivan-Parent-Taskid:{0}", NlogExtensions.GetTaskId()));

			// Zero or a negative value leaves HttpWebRequest's default timeout in place.
			if (timeoutMilliseconds > 0)
			{
				request.Timeout = timeoutMilliseconds;
			}

			// Disposing the writer closes the request stream, which has to happen before
			// GetResponse is called.
			using (StreamWriter streamWriter = new StreamWriter(request.GetRequestStream(), new UTF8Encoding(false)))
			{
				streamWriter.Write(jsonString);
			}

			using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
			{
				using (StreamReader streamReader = new StreamReader(response.GetResponseStream(), new UTF8Encoding(false)))
				{
					responseString = streamReader.ReadToEnd();
					logger.EndRequest(responseString, true);
				}
				response.Close();
			}
			return responseString;
		}

		#endregion

		#region IPccVectorConversionService Implementations

		/// <summary>
		/// Asks /info for status and sends this assembly's version. It uses a fixed 5000 ms timeout
		/// and calls IssueRequest_Internal directly, so a refused connection fails at once instead
		/// of being retried.
		/// </summary>
		public string RequestServerStatus()
		{
			using (IStatisticsTimer timer = PccHandler.Kernel.Get<IStatisticsTimer>())
			{
				timer.Begin("Time|VectorConversionService|Status");

				VectorConversionInfoRequest vectorConversionServiceRequest = new VectorConversionInfoRequest();
				vectorConversionServiceRequest.data = new VectorConversionInfoRequestData();

				vectorConversionServiceRequest.data.pccisVersion = GetType().Assembly.GetName().Version.ToString();

				string jsonString = JsonConvert.SerializeObject(vectorConversionServiceRequest);
				string responseString = IssueRequest_Internal("/info", jsonString, 5000);
				return responseString;
			}
		}

		/// <summary>
		/// Converts one page of the primary source file to requestedFileType and returns the final
		/// intermediate path. maxTimeAlarm is an absolute deadline in milliseconds since the fixed
		/// epoch used below. If that deadline has already passed, a TimeoutException is thrown
		/// before anything is sent.
		/// </summary>
		public string RequestSinglePage(LocalContentsReference sourceDocumentContents, Page page, Service.Domain.ViewingSession viewingSession, string requestedFileType,
			long maxTimeAlarm, Func<int> getPageCount)
		{
			using (IStatisticsTimer timer = PccHandler.Kernel.Get<IStatisticsTimer>())
			{
				// The service receives the base content type, while the file names keep the full
				// requestedFileType.
				string baseRequestedFileType = ContentType.ToBaseContentType(requestedFileType);
				timer.Begin("Time|VectorConversionService|ConvertPage|" + requestedFileType);
				ViewingSessionProperties creationProperties = viewingSession.GetCreationProperties();
				string intermediateFileName = GetIntermediatePageFileName(page, creationProperties, requestedFileType);
				string intermediateTempFileName = GetIntermediatePageTempFileName(page, creationProperties, requestedFileType);
				int pageNumber = page.ZeroBasedPageNumber;

				//Make the request
				string uriString = "/convert";
				VectorConversionConvertRequest request = new VectorConversionConvertRequest();
				request.data = new VectorConversionConvertRequestData();
				request.data.src = sourceDocumentContents.GetPrimary().localPath;
				request.data.dest = intermediateTempFileName;
				request.data.destFormat = baseRequestedFileType;
				request.data.pageNumber = page.ZeroBasedPageNumber;
				request.data.password = creationProperties.password;
				request.data.vectorTolerance = GetVectorTolerance(creationProperties);
				// Watermarks are requested only for SVG output and only when a page-count callback
				// is given; a null result leaves watermarks unset.
				if (getPageCount != null && ContentType.IsSvg(baseRequestedFileType))
				{
					var watermarks = viewingSession.GetWatermarkData(page, maxTimeAlarm, getPageCount);
					if (watermarks != null)
					{
						request.data.watermarks = watermarks.watermarks;
					}
				}
				// Every item other than the primary, compared by path, is sent as a child with its
				// reference path and local path; a single-item document sends null children.
				if (sourceDocumentContents.items.Count() > 1)
				{
					request.data.children = sourceDocumentContents.items.Where(x => x.path != sourceDocumentContents.GetPrimary().path)
							.ToList().ConvertAll(x => new VectorConversionConvertRequestChildDocument() { xref = x.path, localPath = x.localPath });
				}
				else
				{
					request.data.children = null;
				}

				string jsonString = JsonConvert.SerializeObject(request);

				DateTime now = DateTime.UtcNow;
				// Remaining time is the deadline minus the milliseconds elapsed since the epoch.
				// For example, if now is 1,000,000 ms past the epoch and maxTimeAlarm is
				// 1,004,000, the request gets a 4000 ms timeout.
				int millisecondsRemaining = (int)(maxTimeAlarm - (long)(now - new DateTime(2013, 1, 1)).TotalMilliseconds);
				if (millisecondsRemaining > 0)
				{
					// The response body is not inspected; success means only that no exception was
					// thrown.
					string responseString = IssueRequest(uriString, jsonString, millisecondsRemaining);
				}
				else
				{
					throw new TimeoutException("Vector Conversion Service request for single page has exceeded time limit for " + request.data.src + "on page " + pageNumber);
				}
				// The final name appears only after the service call returned without error;
				// File.Move throws IOException if the final file already exists, such as when one
				// instance converts the same page twice.
				File.Move(intermediateTempFileName, intermediateFileName);
				return intermediateFileName;
			}
		}

		/// <summary>
		/// Same flow as RequestSinglePage, but the file names use the _Alternate_ pattern and the
		/// statistics key is AlternatePage, so alternate and regular output for a page do not
		/// overwrite each other.
		/// </summary>
		public string RequestAlternatePage(LocalContentsReference sourceDocumentContents, Page page, Service.Domain.ViewingSession viewingSession, string requestedFileType, 
			long maxTimeAlarm, Func<int> getPageCount)
		{
			using (IStatisticsTimer timer = PccHandler.Kernel.Get<IStatisticsTimer>())
			{
				string baseRequestedFileType = ContentType.ToBaseContentType(requestedFileType);
				timer.Begin("Time|VectorConversionService|AlternatePage|" + requestedFileType);
				ViewingSessionProperties creationProperties = viewingSession.GetCreationProperties();
				string intermediateFileName = GetAlternateIntermediatePageFileName(page, creationProperties, requestedFileType);
				string intermediateTempFileName = GetAlternateIntermediatePageTempFileName(page, creationProperties, requestedFileType);
				int pageNumber = page.ZeroBasedPageNumber;

				string uriString = "/convert";
				VectorConversionConvertRequest request = new VectorConversionConvertRequest();
				request.data = new VectorConversionConvertRequestData();
				request.data.src = sourceDocumentContents.GetPrimary().localPath;
				request.data.dest = intermediateTempFileName;
				request.data.destFormat = baseRequestedFileType;
				request.data.pageNumber = page.ZeroBasedPageNumber;
				request.data.password = creationProperties.password;
				request.data.vectorTolerance = GetVectorTolerance(creationProperties);
				if (getPageCount != null && ContentType.IsSvg(baseRequestedFileType))
				{
					var watermarks = viewingSession.GetWatermarkData(page, maxTimeAlarm, getPageCount);
					if (watermarks != null)
					{
						request.data.watermarks = watermarks.watermarks;
					}
				}
				if (sourceDocumentContents.items.Count() > 1)
				{
					request.data.children = sourceDocumentContents.items.Where(x => x.path != sourceDocumentContents.GetPrimary().path)
								.ToList().ConvertAll(x => new VectorConversionConvertRequestChildDocument() { xref = x.path, localPath = x.localPath });
				}
				else
				{
					request.data.children = null;
				}

				string jsonString = JsonConvert.SerializeObject(request);

				DateTime now = DateTime.UtcNow;
				int millisecondsRemaining = (int)(maxTimeAlarm - (long)(now - new DateTime(2013, 1, 1)).TotalMilliseconds);
				if (millisecondsRemaining > 0)
				{
					string responseString = IssueRequest(uriString, jsonString, millisecondsRemaining);
				}
				else
				{
					throw new TimeoutException("Vector Conversion Service request for alternate page has exceeded time limit for " + request.data.src + "on page " + pageNumber);
				}
				File.Move(intermediateTempFileName, intermediateFileName);
				return intermediateFileName;
			}
		}

		/// <summary>
		/// Posts the source path to /documentAttributes with confidence fixed at 100 and returns
		/// the raw JSON response text. The same deadline check applies; note the statistics key
		/// says PageCount.
		/// </summary>
		public string RequestDocumentAttributes(string sourceDocumentFileName, ViewingSessionProperties viewingSessionProperties, long maxTimeAlarm)
		{
			using (IStatisticsTimer timer = PccHandler.Kernel.Get<IStatisticsTimer>())
			{
				timer.Begin("Time|VectorConversionService|PageCount");

				string uriString = "/documentAttributes";
				VectorConversionDocumentAttributesRequest request = new VectorConversionDocumentAttributesRequest();
				request.data = new VectorConversionDocumentAttributesRequestData();
				request.data.src = sourceDocumentFileName;
				request.data.confidence = 100; //PCCIS-11177

				string jsonString = JsonConvert.SerializeObject(request);

				string responseString = null;
				DateTime now = DateTime.UtcNow;
				int millisecondsRemaining = (int)(maxTimeAlarm - (long)(now - new DateTime(2013, 1, 1)).TotalMilliseconds);
				if (millisecondsRemaining > 0)
				{
					responseString = IssueRequest(uriString, jsonString, millisecondsRemaining);
				}
				else
				{
					throw new TimeoutException("PccConversion Document Attributes has exceeded time limit for " + sourceDocumentFileName);
				}

				return responseString;
			}
		}

		public string GetIntermediatePageFileName(Page page, ViewingSessionProperties viewingSessionProperties, string intermediateExtension)
		{
			string documentBaseFileName = GetDocumentBaseFileName(page.Document, viewingSessionProperties);
			return documentBaseFileName + "_Intermediate_" + (page.ZeroBasedPageNumber + 1) + "." + intermediateExtension;
		}

		public string GetIntermediatePageTempFileName(Page page, ViewingSessionProperties viewingSessionProperties, string extension)
		{
			string documentBaseFileName = GetDocumentBaseFileName(page.Document, viewingSessionProperties);
			return documentBaseFileName + "_Intermediate_Temp_" + (page.ZeroBasedPageNumber + 1) + "." + extension;
		}

		public string GetAlternateIntermediatePageFileName(Page page, ViewingSessionProperties viewingSessionProperties, string extension)
		{
			string documentBaseFileName = GetDocumentBaseFileName(page.Document, viewingSessionProperties);
			return documentBaseFileName + "_Alternate_" + (page.ZeroBasedPageNumber + 1) + "." + extension;
		}

		public string GetAlternateIntermediatePageTempFileName(Page page, ViewingSessionProperties viewingSessionProperties, string extension)
		{
			string documentBaseFileName = GetDocumentBaseFileName(page.Document, viewingSessionProperties);
			return documentBaseFileName + "_Alternate_Temp_" + (page.ZeroBasedPageNumber + 1) + "." + extension;
		}

		/// <summary>
		/// Adds one to the caller's pageNumber, then replaces page and intermediateFileName with
		/// ones built from the new number, so the three ref values stay in step.
		/// </summary>
		public void MoveToNextIntermediateFile(Document redirectedDocument
			, ref int pageNumber
			, ref Page page
			, ref string intermediateFileName
			, ViewingSessionProperties viewingSessionProperties
			, string extension)
		{
			pageNumber += 1;
			page = new Page(redirectedDocument, pageNumber);
			intermediateFileName = GetIntermediatePageFileName(page, viewingSessionProperties, extension);
		}

		/// <summary>
		/// Deletes the top-level files in this instance's folder for the document, then the folder
		/// itself; a missing folder counts as success. It returns true on every path that does not
		/// throw, and Directory.Delete throws if the folder still holds subfolders.
		/// </summary>
		public bool DeleteCachedFiles(Document document)
		{
			string documentFolder = GetDocumentFolder(document);
			if (Directory.Exists(documentFolder) == false)
			{
				return true;
			}

			// ToArray snapshots the listing before any file is deleted.
			foreach (string file in Directory.EnumerateFiles(documentFolder).ToArray())
			{
				File.Delete(file);
			}

			Directory.Delete(documentFolder);
			return true;
		}

		/// <summary>
		/// Case-insensitive match against four extensions listed without a leading dot, so "DWG"
		/// matches and ".dwg" does not; a null extension throws.
		/// </summary>
		public bool CanSupportDocumentType(string extension)
		{
			var vectorConvertedTypes = new List<string>() { "dwg", "dxf", "dgn", "dwf" };

			return vectorConvertedTypes.Contains(extension.ToLowerInvariant());
		}


		#endregion

		#region Internal Helper Methods

		private string GetDocumentFolder(Document document)
		{
			return Path.Combine(tempFolder, document.DocumentID);
		}

		private string GetDocumentBaseFileName(Document document, ViewingSessionProperties viewingSessionProperties)
		{
			return Path.Combine(GetDocumentFolder(document), viewingSessionProperties.GetUniqueName());
		}

		private double? GetVectorTolerance(ViewingSessionProperties viewingSessionProperties)
		{
			// Falls back to 0.3 when the session's html5 render settings leave vectorTolerance
			// null.
			return viewingSessionProperties.render.html5.vectorTolerance ?? 0.3;
		}

		#endregion

        #region APXCOR-8852
		/// <summary>
		/// Sent as the Drarivan-Parent-Name header on every request.
		/// </summary>
		private string drarivanName = "PCCIS";
		/// <summary>
		/// Process ID, read once when the instance is created and sent as Drarivan-Parent-Pid.
		/// </summary>
		private int drarivanPid = Process.GetCurrentProcess().Id;
		#endregion
    }
}
