/*
 * Sends JSON POST requests to a PDF processing service to extract text, read form information and
 * unpack portfolio attachments, and returns the service's raw JSON responses. Each request method
 * turns an absolute deadline into the time left and calls IssueRequest, which retries two socket
 * error codes until the configured internal timeout. Form-info and portfolio calls map an HTTP 408
 * reply to PasswordProtectedDocumentException and any other HTTP error reply to EndUserException.
 * Portfolio files are extracted into a per-document folder under this instance's GUID-named temp
 * folder, and DeleteCachedFiles removes that folder recursively. The page file-name members throw
 * NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

using CommonCode;

using NLog;

using Newtonsoft.Json;

using Ninject;
using Ninject.Parameters;


using Service.Domain;
using Service.Infrastructure;

namespace MiveNia
{
    /// <summary>
    /// Pairs the service's raw response with the folder path the portfolio files were requested
    /// into.
    /// </summary>
    class ExtractPortfolioFilesResult
    {
        public string response { get; set; }
        public string portfolioFolder { get; set; }
    }

	/// <summary>
	/// Client for the PDF processing service. Page-rendering members of the shared interface are
	/// not supported here.
	/// </summary>
	internal class PccPdfProcessingService: IPccPdfProcessingService, IPccBaseConversionService
	{
		private readonly IApplicationConfig applicationConfig;
		/// <summary>
		/// Per-instance folder: the configured temp folder plus a fresh GUID, under which each
		/// document gets a subfolder named by its DocumentID.
		/// </summary>
		private readonly string tempFolder;
		private static Logger logger = LogManager.GetCurrentClassLogger();

		private string drarivanName = "PCCIS";
		private int drarivanPid = Process.GetCurrentProcess().Id;
		
		/// <summary>
		/// Retries only while the socket error codes match and the elapsed time is within
		/// InternalOperationTimeout, sleeping 300 ms between tries. Unlike the conversion client,
		/// it does no HTTP 480 mapping, so HTTP error replies reach callers as WebException.
		/// </summary>
		private string IssueRequest(string uriString, string jsonBody, int timeoutMilliseconds = 0)
		{
			string result = null;

			bool bRetry = true;

			Stopwatch retryTimer = new Stopwatch();
			retryTimer.Start();
			while (bRetry == true)
			{
				try
				{
					bRetry = false;
					result = IssueRequest_Internal(uriString, jsonBody, timeoutMilliseconds);
				}
				catch (Exception e)
				{
					// The socket error is looked for in the inner exception and then one level
					// deeper.
					if (e is WebException || e is IOException)
					{
						SocketException socketException = e.InnerException as SocketException;
						if (socketException == null && e.InnerException != null)
						{
							socketException = e.InnerException.InnerException as SocketException;
						}
						if (socketException != null && (socketException.ErrorCode == 10061 || socketException.ErrorCode == 10054))
						{
							if (retryTimer.ElapsedMilliseconds > applicationConfig.InternalOperationTimeout)
							{
								throw;
							}
							else
							{
								// Just wait and try again.
								Thread.Sleep(300);
								bRetry = true;
								continue;
							}
						}
						else
						{
							throw;
						}
					}
					else
					{
						throw;
					}
				}			
			}

			return result;
		}

		private string IssueRequest_Internal(
			string uriString, 
			string jsonString,
			int timeoutMilliseconds)
		{
			HttpWebRequest request = null;
			string response = null;

			// Targets PdfProcessingServicerUri, so the same path strings reach a different service
			// than the conversion client.
			Uri uri = new Uri(applicationConfig.PdfProcessingServicerUri + uriString);

			logger.BeginRequest("POST", uriString, uri.Port, "PDFPS");

			request = (HttpWebRequest)WebRequest.Create(uri);
			request.ServicePoint.BindIPEndPointDelegate = RequestUtil.OnlyAllowIPv4Connections;
			request.Method = "POST";

			request.ContentType = "application/json;charset=utf-8";
			request.Headers.Add(string.Format("Drarivan-Gid:{0}", NlogExtensions.GetGid()));
			request.Headers.Add(string.Format("Drarivan-Parent-Name:{0}", drarivanName));
			request.Headers.Add(string.Format("Drarivan-Parent-Pid:{0}", drarivanPid));
			request.Headers.Add(string.Format("Drarivan-Parent-Taskid:{0}", NlogExtensions.GetTaskId()));

			if (timeoutMilliseconds > 0)
			{
				request.Timeout = timeoutMilliseconds;
			}

			using (StreamWriter writer = new StreamWriter(request.GetRequestStream(), new UTF8Encoding(false)))
			{
				writer.Write(jsonString);
			}
			using (HttpWebResponse httpResponse = (HttpWebResponse)request.GetResponse())
			{
				using (var reader = new StreamReader(httpResponse.GetResponseStream(), new UTF8Encoding(false)))
				{
					response = reader.ReadToEnd();
					logger.EndRequest(response, true);
				}
				httpResponse.Close();
			}

			return response;
		}

		public PccPdfProcessingService(IApplicationConfig applicationConfig)
		{
			this.applicationConfig = applicationConfig;
			// A new GUID per instance keeps its extracted files apart from other instances.
			tempFolder = Path.Combine(applicationConfig.ConversionServiceTempFolder, Guid.NewGuid().ToString("D"));
		}

		// Public Members
		public string RequestDocumentText(string sourceDocumentFileName, string password, int firstPage, int lastPage, long maxTimeAlarm)
		{
			using (IStatisticsTimer stat = PccHandler.Kernel.Get<IStatisticsTimer>())
			{
				stat.Begin("Time|PdfProcessingService|ExtractText");

				string uriString = "/extractText";
				// Pages are sent as an inclusive range string. Example: firstPage 1 and lastPage 5
				// give "1-5". Text sorted by position is requested.
				string json = JsonConvert.SerializeObject(new MiveNia.PdfProcessingExtractTextRequest
				{
					data = new MiveNia.PdfProcessingExtractTextRequestData
					{
						src = sourceDocumentFileName,
						password = password,
						pages = string.Format("{0}-{1}", firstPage, lastPage),
                        sortExtractedTextByPosition = 1
					}
				});

				// Compute remaining timeout
				DateTime nowTime = DateTime.UtcNow;
				long nowTimeSpan = (long)(nowTime - (new DateTime(2013, 1, 1))).TotalMilliseconds;
				// maxTimeAlarm is milliseconds since a fixed reference date, so this difference is
				// the time left in milliseconds.
				int timeout = (int)(maxTimeAlarm - nowTimeSpan);

				if (timeout > 0)
				{
					// Returns the raw extracted-text JSON; when no time is left, the request is
					// skipped and TimeoutException is thrown below.
					return IssueRequest(uriString, json, timeout);
				}

				throw new TimeoutException("PDF Processing Service request for text extraction has exceeded time limit for " + sourceDocumentFileName + " for pages " + firstPage + "-" + lastPage);
			}
		}

		/// <summary>
		/// Accepts only "pdf", compared case-insensitively and without a leading dot.
		/// </summary>
		public bool CanSupportDocumentType(string extension)
		{
			return new List<string>() { "pdf" }.Contains(extension.ToLowerInvariant());
		}

		/// <summary>
		/// Returns the service's form-info JSON, or throws TimeoutException before sending when the
		/// deadline has passed.
		/// </summary>
		public string RequestDocumentFormInfo(string sourceDocumentFileName, string password, long maxTimeAlarm)
		{
			using (IStatisticsTimer stat = PccHandler.Kernel.Get<IStatisticsTimer>())
			{
				stat.Begin("Time|PdfProcessingService|FormInfo");

				string uriString = "/formInfo";
				string json = JsonConvert.SerializeObject(new MiveNia.PdfProcessingFormInfoRequest
				{
					data = new MiveNia.PdfProcessingFormInfoRequestData
					{
						src = sourceDocumentFileName,
						password = password
					}
				});

				// Compute remaining timeout
				DateTime nowTime = DateTime.UtcNow;
				long nowTimeSpan = (long)(nowTime - (new DateTime(2013, 1, 1))).TotalMilliseconds;
				int timeout = (int)(maxTimeAlarm - nowTimeSpan);

				if (timeout > 0)
				{
					string formInfoResponse = "{\"formType\":[]}";
					try
					{
						formInfoResponse = IssueRequest(uriString, json, timeout);
					}
					catch (WebException ex)
					{
						// A WebException without an HTTP response, such as a connection failure
						// after the retries, is rethrown unchanged.
						var response = ex.Response as HttpWebResponse;
						if (response == null)
						{
							throw;
						}
						// An HTTP 408 reply from this service is treated as a missing or wrong
						// document password.
						if (HttpStatusCode.RequestTimeout == response.StatusCode)
						{
							logger.Info("PDFPS failed to open document due to missing or invalid password");
							throw new PasswordProtectedDocumentException();
						}
						else
						{
							// Log unexpected error message from PDFPS, then throw error to client
							logger.Info("PDFPS failed process the message. Response status: {0}", response.StatusCode);
							// Any other HTTP status is logged and replaced by EndUserException, so
							// the original status is not passed to the caller.
							throw new EndUserException();
						}
					}

					return formInfoResponse;
				}
				else
				{
					throw new TimeoutException("PDF Processing Service request to get form info has exceeded time limit for " + sourceDocumentFileName);
				}
			}
		}

        /// <summary>
        /// Asks the service to extract portfolio attachments into a folder named after the source
        /// file, and returns that folder along with the raw response.
        /// </summary>
        public ExtractPortfolioFilesResult RequestExtractPortfolioFiles(string sourceDocumentFileName, Document document, string password, long maxTimeAlarm)
        {
            using (IStatisticsTimer stat = PccHandler.Kernel.Get<IStatisticsTimer>())
            {
                stat.Begin("Time|PdfProcessingService|ExtractPortfolioFiles");

				// Example: source file a.pdf gives the target tempFolder/DocumentID/a.pdf.att.
				var target = Path.Combine(GetDocumentFolder(document), Path.GetFileName(sourceDocumentFileName) + ".att");
                string uriString = "/extractPortfolioFiles";
                string json = JsonConvert.SerializeObject(new MiveNia.PdfProcessingExtractPortfolioRequest
                {
                    data = new MiveNia.PdfProcessingExtractPortfolioRequestData
                    {
                        src = sourceDocumentFileName,
						target = target,
                        password = password
                    }
                });

                // Compute remaining timeout
                DateTime nowTime = DateTime.UtcNow;
                long nowTimeSpan = (long)(nowTime - (new DateTime(2013, 1, 1))).TotalMilliseconds;
                int timeout = (int)(maxTimeAlarm - nowTimeSpan);

                if (timeout > 0)
                {
                    try
                    {
                        // The result is built only if IssueRequest returns; on failure, no result
                        // is produced and the catch below maps the error.
                        return new ExtractPortfolioFilesResult()
                        {
                            response = IssueRequest(uriString, json, timeout),
							portfolioFolder = target
						};
                    }
                    catch (WebException ex)
                    {
                        var response = ex.Response as HttpWebResponse;
                        if (response == null)
                        {
                            throw;
                        }
                        if (HttpStatusCode.RequestTimeout == response.StatusCode)
                        {
                            logger.Info("PDFPS failed to open document due to missing or invalid password");
                            throw new PasswordProtectedDocumentException();
                        }
                        else
                        {
                            // Log unexpected error message from PDFPS, then throw error to client
                            logger.Info("PDFPS failed process the message. Response status: {0}", response.StatusCode);
                            throw new EndUserException();
                        }
                    }
                }
                else
                {
                    throw new TimeoutException("PDF Processing Service request to get form info has exceeded time limit for " + sourceDocumentFileName);
                }
            }
        }

		private string GetDocumentFolder(Document document)
		{
			return Path.Combine(tempFolder, document.DocumentID);
		}

		/// <summary>
		/// Unlike the conversion client, the delete is recursive, so the extracted .att folders are
		/// removed along with the files.
		/// </summary>
		public bool DeleteCachedFiles(Document document)
		{
			string documentFolder = GetDocumentFolder(document);

			if (!Directory.Exists(documentFolder))
			{
				return true;
			}

			Directory.Delete(documentFolder, true);

			return true;
		}

		public string RequestServerStatus()
		{
			using (IStatisticsTimer stat = PccHandler.Kernel.Get<IStatisticsTimer>())
			{
				stat.Begin("Time|PdfProcessingService|Status");
				string json = JsonConvert.SerializeObject(new MiveNia.PdfProcessingInfoRequest
				{
					data = new MiveNia.PdfProcessingInfoRequestData
					{
						pccisVersion = this.GetType().Assembly.GetName().Version.ToString(),
					}
				});
				// Calls IssueRequest_Internal directly with a 5000 ms timeout, so a refused
				// connection fails at once instead of being retried.
				return IssueRequest_Internal("/info", json, 5000);
			}
		}

		/// <summary>
		/// Calling any of these file-name or paging members on this service throws
		/// NotSupportedException.
		/// </summary>
		public string GetIntermediatePageFileName(Page page, ViewingSessionProperties viewingSessionProperties, string intermediateExtension)
		{
			throw new NotSupportedException();
		}

		public string GetAlternateIntermediatePageFileName(Page page, ViewingSessionProperties viewingSessionProperties, string extension)
		{
			throw new NotSupportedException();
		}

		public void MoveToNextIntermediateFile(Document redirectedDocument, ref int pageNumber, ref Page page, ref string intermediateFileName, ViewingSessionProperties viewingSessionProperties, string extension)
		{
			throw new NotSupportedException();
		}
	}
}
