/*
 * Sends JSON POST requests to a PDF conversion service to render single pages, alternate pages and
 * thumbnails, and to fetch document attributes. Each public request method builds a request object
 * and turns an absolute deadline into the time left. It then passes the serialized body to
 * IssueRequest, which wraps IssueRequest_Internal with a retry loop and maps one specific HTTP 480
 * error body to PasswordProtectedDocumentException. For page and thumbnail output, the service is
 * told to write to a temp path, which is renamed to the final path once the request returns. All
 * output for an instance lives under its own GUID-named folder, split by document ID and prefixed
 * with the viewing session's unique name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Resources;
using System.Text;
using System.Threading;

using CommonCode;

using NLog;

using Newtonsoft.Json;

using Ninject;
using Ninject.Parameters;

using MiveNia;

using ServiceHost.HttpHandlers.MiveNia;

using Service.Domain;
using Service.Infrastructure;

namespace MiveNia
{
	internal class PccPdfConversionService: IPccPdfConversionService, IPccBaseConversionService
    {
        private readonly IApplicationConfig applicationConfig;
		private readonly IRunningInstanceStateRepository runningInstanceStateRepository;
		private readonly IViewingSessionPropertiesRepository viewingSessionPropertiesRepository;

		/// <summary>
		/// Per-instance root for cached output: the configured conversion temp folder plus a fresh
		/// GUID, so two instances never share cached files. Nothing here creates the folder.
		/// </summary>
		private readonly string tempFolder;
        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Sent with every request in the Drarivan-Parent-Name and Drarivan-Parent-Pid headers,
        /// along with the log correlation IDs.
        /// </summary>
        private string drarivanName = "PCCIS";
        private int drarivanPid = Process.GetCurrentProcess().Id;

		/// <summary>
		/// Retries the call only while the failure is one of two socket error codes and the elapsed
		/// time is within applicationConfig.InternalOperationTimeout, sleeping 300 ms between
		/// tries. Every other exception is rethrown, except one HTTP 480 body that becomes
		/// PasswordProtectedDocumentException. Each retry reuses the same per-request timeout.
		/// </summary>
		private string IssueRequest(string uriString, string jsonBody, int timeoutMilliseconds = 0)
		{
			string result = null;

			bool bRetry = true;

			// Measures the total time spent across all attempts, not the time of a single attempt.
			Stopwatch retryTimer = new Stopwatch();
			retryTimer.Start();
			while (bRetry == true)
			{
				try
				{
					// Cleared before each attempt so that a success or a rethrow ends the loop;
					// only the retry branch sets it back to true.
					bRetry = false;
                    result = IssueRequest_Internal(uriString, jsonBody, timeoutMilliseconds);
                }
                catch (Exception e)
                {
                    if (e is WebException || e is System.IO.IOException)
                    {
                        // The socket error may be the direct inner exception or one level deeper,
                        // so both levels are checked; deeper nesting is not found and is rethrown.
                        SocketException socketException = e.InnerException as SocketException;
                        if (socketException == null && e.InnerException != null)
                        {
                            socketException = e.InnerException.InnerException as SocketException;
                        }
                        if (socketException != null && (socketException.ErrorCode == 10061 || socketException.ErrorCode == 10054))
                        {
                            // Example: with InternalOperationTimeout set to 5000, refused
                            // connections are retried roughly every 300 ms until more than 5000 ms
                            // have passed, and the last exception is then rethrown.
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
                        else if (e is WebException) // Check for custom errors:
                        {
                            var webexception = e as WebException;
                            // HttpWebRequest raises a WebException with ProtocolError for
                            // non-success HTTP status codes, and its Response carries the status
                            // and body.
                            if (webexception.Status == WebExceptionStatus.ProtocolError && webexception.Response != null)
                            {
                                // Disposing the response here also closes it before the original
                                // exception is rethrown below.
                                using (var response = (HttpWebResponse)webexception.Response)
                                {
                                    // Distinguish the HTTP 480 message:
                                    if ((HttpStatusCode)480 == response.StatusCode)
                                    {
                                        var encoding = new UTF8Encoding(false);
                                        using (var rdr = new StreamReader(response.GetResponseStream(), encoding))
                                        {
                                            var responseString = rdr.ReadToEnd();

                                            // Try to parse out a custom error message:
                                            if (!string.IsNullOrEmpty(responseString))
                                            {
                                                // Only a body whose data.error.number equals
                                                // 480000010 is mapped; any other 480 body, or one
                                                // missing data or error, falls through to the
                                                // rethrow.
                                                var pdfConversionErrorResponse = JsonConvert.DeserializeObject<PdfConversionErrorResponse>(responseString);

                                                // Double-check for the password-protected error code. Also, ensure the disambiguating data exists for safety:
                                                if (pdfConversionErrorResponse != null && pdfConversionErrorResponse.data !=null &&
                                                    pdfConversionErrorResponse.data.error != null && pdfConversionErrorResponse.data.error.number == 480000010)
                                                {
                                                    throw new PasswordProtectedDocumentException(pdfConversionErrorResponse.data.error.message, e);
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // Throw original exception if we don't have a decent custom error to throw:
                            throw;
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

			// Reached only after a successful attempt, because every failure path either rethrows
			// or loops again.
			return result;
		}

		/// <summary>
		/// Performs one POST of the JSON body to the configured conversion service base URI plus
		/// uriString, and returns the whole response body as a string. It does not retry or map
		/// errors.
		/// </summary>
		private string IssueRequest_Internal(
			string uriString, 
			string jsonString,
			int timeoutMilliseconds)
		{
			HttpWebRequest request = null;
			string response = null;

			// The path is appended to the configured base by plain string concatenation, so
			// uriString must begin with the separator, as "/convert" does.
			Uri uri = new Uri(applicationConfig.PdfConversionServicerUri + uriString);

            logger.BeginRequest("POST", uriString, uri.Port, "PDFCS");
            
			request = (HttpWebRequest)WebRequest.Create(uri);
			// Restricts the local endpoint binding to IPv4 through the shared RequestUtil
			// delegate.
			request.ServicePoint.BindIPEndPointDelegate = RequestUtil.OnlyAllowIPv4Connections;
			request.Method = "POST";

			request.ContentType = "application/json;charset=utf-8";
			// The correlation headers let the called service's logs be tied back to this process
			// and task.
			request.Headers.Add(string.Format("Drarivan-Gid:{0}", NlogExtensions.GetGid()));
			request.Headers.Add(string.Format("Drarivan-Parent-Name:{0}", drarivanName));
			request.Headers.Add(string.Format("Drarivan-Parent-Pid:{0}", drarivanPid));
			request.Headers.Add(string.Format("Drarivan-Parent-Taskid:{0}", NlogExtensions.GetTaskId()));

			// A zero or negative value leaves HttpWebRequest's default timeout in place.
			if (timeoutMilliseconds > 0)
			{
				request.Timeout = timeoutMilliseconds;
			}

			// Disposing the writer closes the request stream, and that must happen before
			// GetResponse is called or the body is not fully sent.
			using (StreamWriter writer = new StreamWriter(request.GetRequestStream(), new UTF8Encoding(false)))
			{
				writer.Write(jsonString);
			}
			// GetResponse throws for non-success status codes, so only successful bodies are read
			// here.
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


		public PccPdfConversionService(
			IViewingSessionPropertiesRepository viewingSessionPropertiesRepository, 
			IApplicationConfig applicationConfig,
			IRunningInstanceStateRepository runningInstanceStateRepository)
		{
            this.applicationConfig = applicationConfig;
			this.runningInstanceStateRepository = runningInstanceStateRepository;
			this.viewingSessionPropertiesRepository = viewingSessionPropertiesRepository;

			// A new GUID per constructed instance means cached files are only reachable through
			// the instance that wrote them.
			tempFolder = Path.Combine(applicationConfig.ConversionServiceTempFolder, Guid.NewGuid().ToString("D"));
		}

        /// <summary>
        /// Asks the service's /info endpoint for its status, sending this assembly's version.
        /// </summary>
        public string RequestServerStatus()
        {
            using (IStatisticsTimer stat = PccHandler.Kernel.Get<IStatisticsTimer>())
            {
                stat.Begin("Time|PdfConversionService|Status");

				MiveNia.PdfConversionInfoRequest pdfConversionInfoRequest = new MiveNia.PdfConversionInfoRequest
                {
                    data = new MiveNia.PdfConversionInfoRequestData
                    {
						pccisVersion = this.GetType().Assembly.GetName().Version.ToString(),
                    }
                };
				string json = JsonConvert.SerializeObject(pdfConversionInfoRequest);

				// Calls IssueRequest_Internal directly with a fixed 5000 ms timeout, so connection
				// failures here are not retried and 480 bodies are not mapped.
				return IssueRequest_Internal("/info", json, 5000);
            }
        }

		/* ***********************************************************************
		 * Public Members
		 *********************************************************************** */
		public string RequestSinglePage(string sourceDocumentFileName, Page page, ViewingSession viewingSession, string requestedFileType, Boolean isIntermediatePage, long maxTimeAlarm, Func<int> getPageCount)
		{
            // Renders one page to requestedFileType and returns the final file path. The
            // statistics timer covers the whole call and stops when it is disposed.
            using (IStatisticsTimer stat = PccHandler.Kernel.Get<IStatisticsTimer>())
            {
				stat.Begin("Time|PdfConversionService|ConvertPage|"+requestedFileType);

				ViewingSessionProperties viewingSessionProperties = viewingSession.GetCreationProperties();
				// The final and temp names differ only by the "_Temp_" marker, so the move at the
				// end turns one into the other inside the same folder.
				string intermediatePageFileName = GetIntermediatePageFileName(page, viewingSessionProperties, requestedFileType);
				string intermediatePageTempFileName = GetIntermediatePageTempFileName(page, viewingSessionProperties, requestedFileType);
				// Kept only for the timeout message.
				int originalPageNumber = page.ZeroBasedPageNumber;

				string uriString = "/convert";
				// When isIntermediatePage is true, the service is asked for page 0 whatever page's
				// number is, while the file names still use page's own number.
				MiveNia.PdfConversionConvertRequest pdfConversionConvertRequest = new MiveNia.PdfConversionConvertRequest
				{
					data = new MiveNia.PdfConversionConvertRequestData
					{
						src = sourceDocumentFileName,
						dest = intermediatePageTempFileName,
						destFormat = requestedFileType,
						pageNumber = isIntermediatePage ? 0 : page.ZeroBasedPageNumber,
						password = viewingSessionProperties.password,
						svgMaxImageSize = GetSvgMaxImageSize(viewingSessionProperties),
					}
				};
				// Watermarks are attached only when the session returns watermark data. The same
				// deadline and page-count callback are passed through to it.
				var waterMarkData = viewingSession.GetWatermarkData(page, maxTimeAlarm, getPageCount);
				if (waterMarkData != null)
				{
					pdfConversionConvertRequest.data.watermarks = waterMarkData.watermarks;
				}

				var json = JsonConvert.SerializeObject(pdfConversionConvertRequest);
				
				// Compute remaining timeout
				DateTime nowTime = DateTime.UtcNow;
				// maxTimeAlarm is an absolute deadline in milliseconds since a fixed reference
				// date, and this is the current time on that same scale. Example: if the deadline
				// is 12,000 and now is 10,500, the timeout is 1,500 ms.
				long nowTimeSpan = (long)(nowTime - (new DateTime(2013, 1, 1))).TotalMilliseconds;
				int timeout = (int)(maxTimeAlarm - nowTimeSpan);

				// When no time is left, the request is never sent and no file is created.
				if (timeout > 0)
				{
					IssueRequest(uriString, json, timeout);
				}
				else
				{
					throw new TimeoutException("PDF Conversion Service request for single page has exceeded time limit for " + sourceDocumentFileName + "on page " + originalPageNumber);
				}

				// Runs only after IssueRequest succeeds, so the final name appears only for
				// completed output. File.Move throws if the destination already exists.
				File.Move(intermediatePageTempFileName, intermediatePageFileName);

				return intermediatePageFileName;
			}
		}

		/// <summary>
		/// Same flow as RequestSinglePage, but uses the "_Alternate_" names so alternate output is
		/// cached apart from the main intermediate page.
		/// </summary>
		public string RequestAlternatePage(string sourceDocumentFileName, Page page, ViewingSession viewingSession, string requestedFileType, Boolean isIntermediatePage, long maxTimeAlarm, Func<int> getPageCount)
		{
			using (IStatisticsTimer stat = PccHandler.Kernel.Get<IStatisticsTimer>())
			{
				stat.Begin("Time|PdfConversionService|AlternatePage|"+requestedFileType);

				ViewingSessionProperties viewingSessionProperties = viewingSession.GetCreationProperties();
				string alternateIntermediatePageFileName = GetAlternateIntermediatePageFileName(page, viewingSessionProperties, requestedFileType);
				string alternateIntermediatePageTempFileName = GetAlternateIntermediatePageTempFileName(page, viewingSessionProperties, requestedFileType);
				int originalPageNumber = page.ZeroBasedPageNumber;

				string uriString = "/convert";
				MiveNia.PdfConversionConvertRequest pdfConversionConvertRequest = new MiveNia.PdfConversionConvertRequest
				{
					data = new MiveNia.PdfConversionConvertRequestData
					{
						src = sourceDocumentFileName,
						dest = alternateIntermediatePageTempFileName,
						destFormat = requestedFileType,
						pageNumber = isIntermediatePage ? 0 : page.ZeroBasedPageNumber,
						password = viewingSessionProperties.password,
						svgMaxImageSize = GetSvgMaxImageSize(viewingSessionProperties),
					}
				};
				var waterMarkData = viewingSession.GetWatermarkData(page, maxTimeAlarm, getPageCount);
				if (waterMarkData != null)
				{
					pdfConversionConvertRequest.data.watermarks = waterMarkData.watermarks;
				}

				var json = JsonConvert.SerializeObject(pdfConversionConvertRequest);

				// Compute remaining timeout
				DateTime nowTime = DateTime.UtcNow;
				long nowTimeSpan = (long)(nowTime - (new DateTime(2013, 1, 1))).TotalMilliseconds;
				int timeout = (int)(maxTimeAlarm - nowTimeSpan);

				if (timeout > 0)
				{
					IssueRequest(uriString, json, timeout);
				}
				else
				{
					throw new TimeoutException("PDF Conversion Service request for alternate page has exceeded time limit for " + sourceDocumentFileName + "on page " + originalPageNumber);
				}
				File.Move(alternateIntermediatePageTempFileName, alternateIntermediatePageFileName);

				return alternateIntermediatePageFileName;
			}
		}

		/// <summary>
		/// Renders a thumbnail at thumbnailSize and returns its final path. Unlike the page
		/// methods, it sends no watermarks, and the size is put into both the request and the file
		/// names.
		/// </summary>
		public string RequestThumbnailPage(string sourceDocumentFileName, Page page, ViewingSessionProperties viewingSessionProperties, int thumbnailSize, string requestedFileType, Boolean isIntermediatePage, long maxTimeAlarm)
		{
            using (IStatisticsTimer stat = PccHandler.Kernel.Get<IStatisticsTimer>())
            {
                stat.Begin("Time|PdfConversionService|ConvertThumbnailPage|"+requestedFileType);

				string intermediatePageFileName = GetIntermediateThumbnailPageFileName(page, viewingSessionProperties, thumbnailSize.ToString(), requestedFileType);
				string intermediatePageTempFileName = GetIntermediateThumbnailPageTempFileName(page, viewingSessionProperties, thumbnailSize.ToString(), requestedFileType);
				int originalPageNumber = page.ZeroBasedPageNumber;

				// Request a thumbnail image
				string uriString = "/convert";
				// Example: base name B, zero-based page 2, size 200 and type png give the temp
				// name B_Intermediate_Temp_3_200.png and the final name B_Intermediate_3_200.png.
				string json = JsonConvert.SerializeObject(new MiveNia.PdfConversionConvertRequest
				{
					data = new MiveNia.PdfConversionConvertRequestData
					{
						src = sourceDocumentFileName,
						dest = intermediatePageTempFileName,
						destFormat = requestedFileType,
						size = thumbnailSize,
						pageNumber = isIntermediatePage ? 0 : page.ZeroBasedPageNumber,
						password = viewingSessionProperties.password,
						svgMaxImageSize = GetSvgMaxImageSize(viewingSessionProperties),
					}
				});

				// Compute remaining timeout
				DateTime nowTime = DateTime.UtcNow;
				long nowTimeSpan = (long)(nowTime - (new DateTime(2013, 1, 1))).TotalMilliseconds;
				int timeout = (int)(maxTimeAlarm - nowTimeSpan);

				if (timeout > 0)
				{
					IssueRequest(uriString, json, timeout);
				}
				else
				{
					throw new TimeoutException("PDF Conversion Service request for thumbnail page has exceeded time limit for " + sourceDocumentFileName + "on page " + originalPageNumber);
				}

				File.Move(intermediatePageTempFileName, intermediatePageFileName);

				return intermediatePageFileName;
			}
		}

		/// <summary>
		/// Returns the service's raw JSON response from /documentAttributes without parsing it.
		/// Callers read fields such as the page count from it.
		/// </summary>
		public string RequestDocumentAttributes(string sourceDocumentFileName, ViewingSessionProperties viewingSessionProperties, long maxTimeAlarm)
		{
            using (IStatisticsTimer stat = PccHandler.Kernel.Get<IStatisticsTimer>())
            {
                stat.Begin("Time|PdfConversionService|PageCount");

				string uriString = "/documentAttributes";
				// Sends a fixed confidence of 100 along with the source path and the session
				// password.
				string json = JsonConvert.SerializeObject(new MiveNia.PdfConversionDocumentAttributesRequest
				{
					data = new MiveNia.PdfConversionDocumentAttributesRequestData
					{
						confidence = 100,
						src = sourceDocumentFileName,
						password = viewingSessionProperties.password
					}
				});

				string documentAttributesResponse = null;

				// Compute remaining timeout
				DateTime nowTime = DateTime.UtcNow;
				long nowTimeSpan = (long)(nowTime - (new DateTime(2013, 1, 1))).TotalMilliseconds;
				int timeout = (int)(maxTimeAlarm - nowTimeSpan);

				if (timeout > 0)
				{
					documentAttributesResponse = IssueRequest(uriString, json, timeout);
				}
				else
				{
					throw new TimeoutException("PccConversion Document Attributes has exceeded time limit for " + sourceDocumentFileName);

				}

				return documentAttributesResponse;
			}
		}

		/// <summary>
		/// Builds the final intermediate page path as base name + "_Intermediate_" + one-based page
		/// number + extension. Example: zero-based page 0 with "svg" gives B_Intermediate_1.svg.
		/// </summary>
		public string GetIntermediatePageFileName(Page page, ViewingSessionProperties viewingSessionProperties, string intermediateExtension)
		{
			string documentBaseFilename = GetDocumentBaseFileName(page.Document, viewingSessionProperties);
			return documentBaseFilename + "_Intermediate_" + (page.ZeroBasedPageNumber + 1).ToString() + "." + intermediateExtension;
		}

		/// <summary>
		/// Same as GetIntermediatePageFileName with "_Intermediate_Temp_", so the temp and final
		/// names never collide.
		/// </summary>
		public string GetIntermediatePageTempFileName(Page page, ViewingSessionProperties viewingSessionProperties, string extension)
		{
			string documentBaseFilename = GetDocumentBaseFileName(page.Document, viewingSessionProperties);
			return documentBaseFilename + "_Intermediate_Temp_" + (page.ZeroBasedPageNumber + 1).ToString() + "." + extension;
		}

		/// <summary>
		/// Thumbnail names add "_" and the size after the page number, so each size gets its own
		/// file.
		/// </summary>
		public string GetIntermediateThumbnailPageFileName(Page page, ViewingSessionProperties viewingSessionProperties, string thumbnailSize, string extension)
		{
			string documentBaseFilename = GetDocumentBaseFileName(page.Document, viewingSessionProperties);
			return documentBaseFilename + "_Intermediate_" + (page.ZeroBasedPageNumber + 1).ToString() + "_" + thumbnailSize + "." + extension;
		}

		public string GetIntermediateThumbnailPageTempFileName(Page page, ViewingSessionProperties viewingSessionProperties, string thumbnailSize, string extension)
		{
			string documentBaseFilename = GetDocumentBaseFileName(page.Document, viewingSessionProperties);
			return documentBaseFilename + "_Intermediate_Temp_" + (page.ZeroBasedPageNumber + 1).ToString() + "_" + thumbnailSize + "." + extension;
		}

		/// <summary>
		/// Alternate pages use "_Alternate_" in place of "_Intermediate_"; the numbering and folder
		/// are the same.
		/// </summary>
		public string GetAlternateIntermediatePageFileName(Page page, ViewingSessionProperties viewingSessionProperties, string extension)
		{
			string documentBaseFilename = GetDocumentBaseFileName(page.Document, viewingSessionProperties);
			return documentBaseFilename + "_Alternate_" + (page.ZeroBasedPageNumber + 1).ToString() + "." + extension;
		}

		public string GetAlternateIntermediatePageTempFileName(Page page, ViewingSessionProperties viewingSessionProperties, string extension)
		{
			string documentBaseFilename = GetDocumentBaseFileName(page.Document, viewingSessionProperties);
			return documentBaseFilename + "_Alternate_Temp_" + (page.ZeroBasedPageNumber + 1).ToString() + "." + extension;
		}

		/// <summary>
		/// Advances the caller's page number, page object and file name together through the ref
		/// parameters. The new page belongs to redirectedDocument, and its name is the final
		/// intermediate name for that page.
		/// </summary>
		public void MoveToNextIntermediateFile(Document redirectedDocument, ref int pageNumber, ref Page page, ref string intermediateFileName, ViewingSessionProperties viewingSessionProperties, string extension)
		{
			pageNumber = pageNumber + 1;
            page = new Page(redirectedDocument, pageNumber);
            intermediateFileName = GetIntermediatePageFileName(page, viewingSessionProperties, extension);
		}

		/// <summary>
		/// Removes a document's cache folder. It returns true both when the folder was missing and
		/// after deletion; failures surface as exceptions, not false.
		/// </summary>
		public bool DeleteCachedFiles(Document document)
		{
		    string documentFolder = GetDocumentFolder(document);
		    if (!Directory.Exists(documentFolder))
		    {
		        return true;
		    }

		    // Materializes the list before deleting so the enumeration is not changed while it
		    // runs. Only top-level files are deleted.
		    foreach (var file in Directory.EnumerateFiles(documentFolder).ToArray())
		    {
		        File.Delete(file);
		    }
		    // This non-recursive delete throws if subdirectories remain.
		    Directory.Delete(documentFolder);
		    return true;
		}

		/// <summary>
		/// Case-insensitive match on "pdf" with no leading dot: "PDF" gives true and ".pdf" gives
		/// false.
		/// </summary>
		public bool CanSupportDocumentType(string extension)
		{
			return new List<string>() { "pdf" }.Contains(extension.ToLowerInvariant());
		}

		private string GetDocumentFolder(Document document)
		{
		    return Path.Combine(tempFolder, document.DocumentID);
        }

		/// <summary>
		/// All cached file names start with tempFolder/DocumentID/uniqueName, so each session's
		/// output for the same document stays separate.
		/// </summary>
		private string GetDocumentBaseFileName(Document document, ViewingSessionProperties viewingSessionProperties)
        {
			return Path.Combine(GetDocumentFolder(document), viewingSessionProperties.GetUniqueName());
		}

		/// <summary>
		/// Falls back to 8000 when the session sets no SVG maximum image size, so the value sent is
		/// never null.
		/// </summary>
		private int? GetSvgMaxImageSize(ViewingSessionProperties viewingSessionProperties)
		{
			return viewingSessionProperties.render.html5.svgMaxImageSize.GetValueOrDefault(8000);
		}		
	}
}
