/*
 * Runs markup burning through backend services. The posted markup is copied into memory and stored
 * as a JSON or XML work file. That file and the document's internal ID go to the redaction
 * service, and the process ID it returns is recorded against the viewing session. Status and
 * download calls first check that recorded pairing, then ask the redaction service for the process
 * state. Once the process is complete, the burned document is streamed from the work file service.
 * Missing processes or files are reported on the session and raised as 404 EndUserExceptions.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using NLog;
using MiveNia;
using Service.Domain;
using System.Globalization;
using System.Net;

namespace ServiceHost.HttpHandlers.MiveNia
{
	internal class MarkupBurnerService : IMarkupBurnerService
	{
		private static Logger logger = LogManager.GetCurrentClassLogger();
		private readonly IApplicationConfig appConfig;
		private readonly IGroupStateRepository groupStateRepository;
		private readonly IDocumentRepository documentRepository;
		private readonly IMarkupBurnerRepository markupBurnerRepository;
		private readonly IPccRedactionService redactionService;
		private readonly IPccWorkFileService workFileService;

		public MarkupBurnerService(
			IApplicationConfig appConfig,
			IGroupStateRepository groupStateRepository,
			IDocumentRepository documentRepository,
			IMarkupBurnerRepository markupBurnerRepository,
			IPccRedactionService redactionService,
			IPccWorkFileService workFileService)
		{
			this.appConfig = appConfig;
			this.groupStateRepository = groupStateRepository;
			this.documentRepository = documentRepository;
			this.markupBurnerRepository = markupBurnerRepository;
			this.redactionService = redactionService;
			this.workFileService = workFileService;
		}

		public MarkupBurner CreateMarkupBurner(ViewingSession viewingSession, string contentType, Stream stream, string[] removeFormFields, RedactionServiceRedactionOptions redactionOptions)
        {
			// Convert incoming stream to a memory stream so that it will not expire on the receiving service end.
			MemoryStream contentStream = null;
			// The source stream is closed once copied, so the caller cannot read it again.
			if (stream != null)
			{
				contentStream = new MemoryStream();
				stream.CopyTo(contentStream);
				stream.Close();

				// Start at the beginning of the stream so the content can be streamed properly
				contentStream.Seek(0, SeekOrigin.Begin);
			}

			// A null or empty body is rejected with 400 before any work file is created.
			if (contentStream == null || contentStream.Length <= 0)
			{
				viewingSession.ReportError("MissingMarkupData", 100);

				throw new EndUserException("Bad XML stream", 400);
			}

			// Create work file from content
			string documentId = this.documentRepository.GetInternalId(viewingSession.GetDocument());
			// "json" only when a content type is given and IsJson agrees. Every other case,
			// including a missing content type, is stored as "xml".
			string workFileExtension = (contentType != null && IsJson(contentType, contentStream)) ? "json" : "xml";
			var workFileResponse = this.workFileService.CreateWorkFile(workFileExtension, contentStream,
				viewingSession.GetCreationProperties().serverCaching, ApiV1.DocumentInteractiveTimeoutAlarm);

            workFileResponse.EnsureSuccessStatusCode();

			// The fileId from the work file response identifies the markup for the redaction
			// service.
			string workFileId = JsonConvert.DeserializeObject<WorkFileServiceCreateWorkFileResponse>(workFileResponse.Body).fileId;
			
			// Invoke PCCRS burn-in w/ work file.
			DateTime creationTime = DateTime.Parse(viewingSession.GetCreationProperties().creationTime, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);

			// Session age measured in UTC, since the creation time was parsed as universal.
			TimeSpan timeSpan = DateTime.UtcNow.Subtract(creationTime);

			// Remaining session lifetime. With a 1200 s timeout and a session created 300 s ago,
			// this gives 900. It reaches zero or below once the session is older than the timeout.
			int ttlSeconds = appConfig.ViewingSessionTimeoutSeconds - (int)timeSpan.TotalSeconds;

			// The redaction service returns JSON, which is parsed here for the process ID and
			// state.
			var createBurnerResponse = JsonConvert.DeserializeObject<RedactionServiceMarkupBurnerResponse>(
				redactionService.CreateMarkupBurner(documentId, workFileId, removeFormFields, redactionOptions, ttlSeconds, ApiV1.DocumentInteractiveTimeoutAlarm));
			
			// Save the mapping between the session and the burn-in service process Id
			markupBurnerRepository.AddMarkupBurner(viewingSession.Id, createBurnerResponse.processId);

			// The status returned to the client has input and output cleared.
			return ToMarkupBurner(createBurnerResponse);
        }

        public MarkupBurner GetMarkupBurner(ViewingSession viewingSession, string processId)
        {
	        ValidateMarkupBurnerProcess(viewingSession, processId);

			var burnerResponse = GetMarkupBurnerFromService(viewingSession, processId);

			return ToMarkupBurner(burnerResponse);
        }

        public Stream GetBurnedDocument(ViewingSession viewingSession, string processId, string contentDispositionFilename, out string extension)
        {
	        ValidateMarkupBurnerProcess(viewingSession, processId);

	        var burnerResponse = GetMarkupBurnerFromService(viewingSession, processId);

			// The document is served only once the state is "complete" and an output file ID
			// exists. A burner that is still processing also gets this 404.
			if (burnerResponse.state != "complete" ||
			    burnerResponse.output == null ||
			    string.IsNullOrEmpty(burnerResponse.output.documentFileId))
			{
				viewingSession.ReportError("MarkupBurnerDocumentNotAvailable", 100);

				throw new EndUserException("Document not found", 404);
			}

			var response = GetWorkFileFromService(viewingSession, 
				burnerResponse.output.documentFileId, out extension);

			response.EnsureSuccessStatusCode();

			return response.Response;
        }

		private static string RemoveWhitespaces(string src)
		{
			// Copy the non-whitespace characters into a char[] buffer
			int srcLen = src.Length;
			// Whitespace is dropped from the copy. For example, "application/json; charset=utf-8"
			// becomes "application/json;charset=utf-8".
			int dstIdx = 0;
			char[] dst = new char[srcLen];
			for (int srcIdx = 0; srcIdx < srcLen; srcIdx++)
			{
				char chr = src[srcIdx];
				if (!Char.IsWhiteSpace(chr)) dst[dstIdx++] = chr;
			}

			return new String(dst, 0, dstIdx);
		}

		// Peek into the input content to determine if the content is JSON or not, based on the Content-Type membership
		private static bool IsJson(string contentType, MemoryStream content)
		{
			// Check basic supported Content-Type types
			if ("application/json".Equals(contentType)) return true;
			// Plain "application/json" is accepted on the type alone. With a utf-8 charset, the
			// body must also begin, after whitespace, with '{'. Both checks are exact and
			// case-sensitive, so "charset=UTF-8" and all other types fall through to false.
			if ("application/json;charset=utf-8".Equals(RemoveWhitespaces(contentType)))
			{
				// The finally rewinds the stream even after an early return, so CreateWorkFile
				// later reads the body from its first byte.
				try
				{
					int chr;
					char cvt;

					// seek past the whitespaces
					do
					{
						chr = content.ReadByte();

						// EOF? Abort early and fail nicely
						if (chr < 0) return false;

						cvt = (char) chr;
					} while (Char.IsWhiteSpace(cvt));

					// return true when we see expected leading-char
					return cvt == '{';
				}
				finally
				{
					// Reset stream to start state
					content.Seek(0, SeekOrigin.Begin);
				}
			}

			// Default to false for all other content-types
			return false;
		}

		private void ValidateMarkupBurnerProcess(ViewingSession viewingSession, string processId)
		{
			// The lookup uses both the session ID and the process ID, so a process created under
			// another session is refused.
			if (!markupBurnerRepository.MarkupBurnerExists(viewingSession.Id, processId))
			{
				viewingSession.ReportError("MarkupBurnerDoesNotExist", 100);

				throw new EndUserException("Markup Burner not found", 404);
			}
		}

		private RedactionServiceMarkupBurnerResponse GetMarkupBurnerFromService(ViewingSession viewingSession, string markupBurnerProcessId)
		{
			RedactionServiceMarkupBurnerResponse burnerResponse = null;

			try
			{
				// The redaction service returns JSON text, which is deserialized into the process
				// status.
				burnerResponse = JsonConvert.DeserializeObject<RedactionServiceMarkupBurnerResponse>(
					redactionService.GetMarkupBurner(
					markupBurnerProcessId, ApiV1.DocumentInteractiveTimeoutAlarm));
			}
			catch (WebException e)
			{
				// Check if the redaction burn-in process doesn't exist.
				if (e.Status == WebExceptionStatus.ProtocolError)
                {
					// An HTTP 404 from the redaction service becomes an EndUserException, which
					// skips the generic report below. Other protocol errors and network failures
					// are reported, and the original WebException is rethrown.
					using (var response = (HttpWebResponse) e.Response)
						if (HttpStatusCode.NotFound == response.StatusCode)
						{
							viewingSession.ReportError("MarkupBurnerDoesNotExist", 90);
							throw new EndUserException("Markup Burner not found", 404);
						}
				}

				viewingSession.ReportError("FailedToGetMarkupBurner", 90);

				throw;
			}

			return burnerResponse;
		}

		private IStreamedHttpResponse GetWorkFileFromService(ViewingSession viewingSession, string workFileId, out string extension)
		{
			var response = this.workFileService.GetWorkFile(workFileId, ApiV1.DocumentInteractiveTimeoutAlarm, out extension);

			// A 404 becomes an EndUserException. Any other failing status is reported, then
			// EnsureSuccessStatusCode throws.
			if (response.StatusCode == 404)
            {
				viewingSession.ReportError("MarkupBurnerDocumentDoesNotExist", 90);

				throw new EndUserException("Document not found", 404);
			}

			if (!response.IsSuccessStatusCode)
			{
				viewingSession.ReportError("FailedToGetMarkupBurnerDocument", 90);

				response.EnsureSuccessStatusCode();
			}

			return response;
		}

		private MarkupBurner ToMarkupBurner(RedactionServiceMarkupBurnerResponse burnerResponse)
		{
			// Input and output are always null here, so the burned file ID is not exposed to
			// clients.
			return new MarkupBurner
			{
				input = null,
				processId = burnerResponse.processId,
				state = burnerResponse.state,
				percentComplete = burnerResponse.percentComplete,
				errorCode = burnerResponse.errorCode,
				output = null
			};
		}
	}
}
