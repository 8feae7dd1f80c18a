/*
 * Calls a separate office conversion service only to check its status. The page, document and
 * file-name members required by the shared interfaces throw NotSupportedException, and
 * CanSupportDocumentType returns false for every extension. IssueRequest wraps
 * IssueRequest_Internal with the same retry on refused or reset connections as the other services.
 * It also logs every failure and turns a status 480 reply whose JSON error number is 480000010
 * into a PasswordProtectedDocumentException. The per-instance tempFolder is used only by
 * DeleteCachedFiles.
 */
using CommonCode;
using Newtonsoft.Json;
using Ninject;
using NLog;
using Service.Infrastructure;
using ServiceHost.HttpHandlers.MiveNia;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace MiveNia
{
    class PccOfficeConversionService : IPccOfficeConversionService, IPccBaseConversionService
    {
        private static NLog.Logger logger = LogManager.GetCurrentClassLogger(); 

        private readonly IApplicationConfig applicationConfig;
        private readonly IRunningInstanceStateRepository runningInstanceStateRepository;
        private readonly IViewingSessionPropertiesRepository viewingSessionPropertiesRepository;
        private const string drarivanName = "PCCIS";
        private int drarivanPid = Process.GetCurrentProcess().Id;
        /// <summary>
        /// Per-instance root: the configured temp folder plus a fresh GUID, set in the constructor.
        /// DeleteCachedFiles is its only reader in this class.
        /// </summary>
        private readonly string tempFolder;

        public PccOfficeConversionService(IViewingSessionPropertiesRepository viewingSessionPropertiesRepository, IApplicationConfig applicationConfig, IRunningInstanceStateRepository runningInstanceStateRepository)
        {
            this.applicationConfig = applicationConfig;
            this.runningInstanceStateRepository = runningInstanceStateRepository;
            this.viewingSessionPropertiesRepository = viewingSessionPropertiesRepository;
            this.tempFolder = Path.Combine(this.applicationConfig.ConversionServiceTempFolder, Guid.NewGuid().ToString("D"));
        }

        /// <summary>
        /// Retries like the other services' IssueRequest, but logs each failure, including attempts
        /// that are later retried, and checks for a password error before rethrowing.
        /// </summary>
        private string IssueRequest(string uriString, string jsonBody, int timeoutMilliseconds = 0)
        {
            string result = null;
            var retryRequest = true;
            var stopwatch = new System.Diagnostics.Stopwatch();
            stopwatch.Start();
            while (retryRequest)
            {
                try
                {
                    retryRequest = false;
                    result = IssueRequest_Internal(uriString, jsonBody, timeoutMilliseconds);
                }
                catch (Exception e)
                {
                    // Logging happens before the exception is classified, so a connection refused
                    // five times produces five error entries.
                    logger.Error( e , "Error sending POST request to OCS");
                    if (e is WebException || e is IOException)
                    {
                        SocketException sockException = e.InnerException as SocketException;
                        if (sockException == null && e.InnerException != null)
                            sockException = e.InnerException.InnerException as SocketException;

                        if (sockException != null)
                        {
                            // If the service has been recently restarted we may not have been able to obtain
                            // the new service data; just put this thread to sleep for a little bit unless we've
                            // been doing this too long.
                            if (sockException.ErrorCode == 10061 ||     // Connection refused
                                sockException.ErrorCode == 10054)       // Connection reset by host
                            {
                                if (stopwatch.ElapsedMilliseconds > applicationConfig.InternalOperationTimeout)
                                    throw;

                                Thread.Sleep( 300);
                                retryRequest = true;
                                continue;
                            }
                        }

                        // Reached only for errors that are not retried. For an HTTP error status,
                        // the WebException from GetResponse carries the response, whose body may
                        // describe the error.
                        if (e is WebException) {
                            WebException webException = e as WebException;
                            if (webException.Status == WebExceptionStatus.ProtocolError && webException.Response != null) {
                                // Disposing the response here releases it whether or not the
                                // password case matches.
                                using (HttpWebResponse httpResponse = (HttpWebResponse)webException.Response) {
                                    // 480 has no named HttpStatusCode member, so it is compared by
                                    // casting the number; any other status falls through to the
                                    // original exception.
                                    if ((HttpStatusCode)480 == httpResponse.StatusCode) {
                                        using (StreamReader strReader = new StreamReader(httpResponse.GetResponseStream(), new UTF8Encoding(false))) {
                                            string respText = strReader.ReadToEnd();
                                            if(!String.IsNullOrEmpty(respText)) {
                                                // Each level of the deserialized object is
                                                // null-checked, so a body missing any part of
                                                // data.error simply rethrows the original exception.
                                                OfficeConversionErrorResponse officeConversionErrorResponse = JsonConvert.DeserializeObject<OfficeConversionErrorResponse>(respText);
                                                if(officeConversionErrorResponse != null && officeConversionErrorResponse.data != null && officeConversionErrorResponse.data.error != null && officeConversionErrorResponse.data.error.number == 480000010) {
                                                    // The service's message becomes the new exception's
                                                    // message, and the WebException is kept as its inner
                                                    // exception. Only error number 480000010 maps to
                                                    // this exception.
                                                    throw new PasswordProtectedDocumentException(officeConversionErrorResponse.data.error.message, e);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // Every other network failure rethrows the caught exception unchanged.
                        throw;
                    }
                    else
                        throw;
                }
            }

            return result;
        }

        /// <summary>
        /// One POST to OfficeConversionServicerUri plus uriString. Debug entries record the
        /// timeout, the send, the receipt and the close, in that order.
        /// </summary>
        private string IssueRequest_Internal(string uriString, string jsonString, int timeoutMilliseconds)
        {
            HttpWebRequest request = null;
            String result = null;
            var url = applicationConfig.OfficeConversionServicerUri + uriString;
            var uri = new Uri(url);
            logger.BeginRequest("POST", uriString, uri.Port, "OCS");
            request = (HttpWebRequest)WebRequest.Create(uri);

            //Make sure we are using IPv4
            request.ServicePoint.BindIPEndPointDelegate = (servicePoint, remoteEndPoint, bindIPEndPointRetryCount) => RequestUtil.OnlyAllowIPv4Connections(servicePoint, remoteEndPoint, bindIPEndPointRetryCount);
            request.Method = "POST"; // issue post request to HTTP listener.
            request.ContentType = "application/json;charset=utf-8";
            request.Headers.Add(string.Format("Drarivan-Gid:{0}", NlogExtensions.GetGid()));
            request.Headers.Add(string.Format("Drarivan-Parent-Name:{0}", drarivanName));
            request.Headers.Add(string.Format("Drarivan-Parent-Pid:{0}", drarivanPid));
            request.Headers.Add(string.Format("Drarivan-Parent-Taskid:{0}", NlogExtensions.GetTaskId()));
            if (timeoutMilliseconds > 0)
                request.Timeout = timeoutMilliseconds;
            // The value logged is the argument as passed, even when it is zero and the default
            // timeout applies.
            logger.Debug("Timeout set to {0} for POST request", timeoutMilliseconds);
            using (var writer = new StreamWriter(request.GetRequestStream(), new UTF8Encoding(false)))
            {
                writer.Write(jsonString);
                logger.Debug("Sent POST request to OCS");
            }

            // Error statuses throw WebException here, and IssueRequest inspects it for the 480
            // case.
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                logger.Debug("Received response to POST request from OCS");
                using (var responseStream = new StreamReader(response.GetResponseStream(), new UTF8Encoding(false)))
                {
                    result = responseStream.ReadToEnd();
                    logger.EndRequest(result, true);
                }
                response.Close();
                logger.Debug("Closed HTTP response stream for POST request to OCS");
            }

            return result;
        }

        /// <summary>
        /// Sends this assembly's version to /info without the retry loop or the password check,
        /// waiting at most 5000 ms. The response text is returned as it is.
        /// </summary>
        public string RequestServerStatus()
        {
            using (var t = PccHandler.Kernel.Get<IStatisticsTimer>())
            {
                t.Begin("Time|OfficeConversionService|Status");
                var requestObject = new OfficeConversionInfoRequest
                {
                    data = new OfficeConversionInfoRequestData
                    {
                        pccisVersion = GetType().Assembly.GetName().Version.ToString(),
                    }
                };

                var content = JsonConvert.SerializeObject(requestObject);
                return IssueRequest_Internal("/info", content, 5000);
            }
        }


        /// <summary>
        /// Per-page file names, paging and the request methods below are not implemented for this
        /// service. Each throws NotSupportedException, so office documents must not be routed
        /// through these members.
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

        // Office documents are converted by the document conversion service (OfficeConversionStrategy); OCS only reports its status.
        public string RequestSinglePage(LocalContentsReference sourceDocumentContents, Page page, Service.Domain.ViewingSession viewingSession, string requestedFileType, string requestedContentType, int? pageNumber, long maxTimeAlarm)
        {
            throw new NotSupportedException();
        }

        public string RequestAlternatePage(LocalContentsReference sourceDocumentContents, Page page, Service.Domain.ViewingSession viewingSession, string requestedFileType, string requestedContentType, int? pageNumber, long maxTimeAlarm)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Unlike the HTML service's version, this signature takes no viewing session properties;
        /// it too throws NotSupportedException.
        /// </summary>
        public string RequestDocumentAttributes(string sourceDocumentFileName, long maxTimeAlarm)
        {
            throw new NotSupportedException();
        }

        public string RequestDocumentInfo(string sourceDocumentFileName, string sourceDocumentFileExtension, long maxTimeAlarm)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Rejects every extension, including office formats.
        /// </summary>
        public bool CanSupportDocumentType(string extension)
        {
            return false;
        }

        /// <summary>
        /// Removes the document's folder and everything in it recursively. A missing folder counts
        /// as success, and a failed delete surfaces as an exception.
        /// </summary>
        public bool DeleteCachedFiles(Document document)
        {
            string documentFolder = Path.Combine(tempFolder, document.DocumentID);
            if (Directory.Exists(documentFolder))
            {
                Directory.Delete(documentFolder, true);
            }
            return true;
        }
    }
}
