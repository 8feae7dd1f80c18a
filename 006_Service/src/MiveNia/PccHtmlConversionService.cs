/*
 * Sends JSON POST requests to a separate HTML conversion service and keeps a cache of the files
 * that service produces for each document. The public request methods build a request object and
 * serialize it with Json.NET. They turn an absolute stop time into a per-request timeout and pass
 * it to IssueRequest, which retries refused or reset connections and hands the HTTP exchange to
 * IssueRequest_Internal. Every cache path is built from tempFolder, then the document ID, then the
 * viewing session's unique name, so the file-name helpers, RequestWholeDocument and
 * DeleteCachedFiles all use one folder per document. Whole-document output is written under a
 * unique temporary name and then renamed, so concurrent requests for the same document each write
 * their own file before the rename.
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
    class PccHtmlConversionService : IPccHtmlConversionService, IPccBaseConversionService
    {
        private static NLog.Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// CanSupportDocumentType compares against these exactly as given: no leading dot,
        /// case-sensitive. For example, "html" matches but ".html" and "HTML" do not.
        /// </summary>
        private static readonly string[] docTypes = new[] { "html", "htm", "xhtml" };

        private readonly IApplicationConfig applicationConfig;
        private readonly IRunningInstanceStateRepository runningInstanceStateRepository;
        private readonly IViewingSessionPropertiesRepository viewingSessionPropertiesRepository;
        /// <summary>
        /// Sent as the Drarivan-Parent-Name header value on every request built by
        /// IssueRequest_Internal. drarivanPid supplies the Drarivan-Parent-Pid value and is
        /// captured once, when the instance is created.
        /// </summary>
        private const string drarivanName = "PCCIS";
        private int drarivanPid = Process.GetCurrentProcess().Id;
        /// <summary>
        /// Root of this instance's cache. The constructor appends a fresh GUID to the configured
        /// temp folder, so two instances never share cached files, even for the same document.
        /// </summary>
        private readonly string tempFolder;

        public PccHtmlConversionService(IViewingSessionPropertiesRepository viewingSessionPropertiesRepository, IApplicationConfig applicationConfig, IRunningInstanceStateRepository runningInstanceStateRepository)
        {
            this.applicationConfig = applicationConfig;
            this.runningInstanceStateRepository = runningInstanceStateRepository;
            this.viewingSessionPropertiesRepository = viewingSessionPropertiesRepository;
            this.tempFolder = Path.Combine(this.applicationConfig.ConversionServiceTempFolder, Guid.NewGuid().ToString("D"));
        }

        /// <summary>
        /// Wraps IssueRequest_Internal in a retry loop. Only a WebException or IOException whose
        /// inner exception, or that exception's inner exception, is a SocketException with code
        /// 10061 or 10054 is retried, after a 300 ms pause; anything else is rethrown unchanged.
        /// The stopwatch spans all attempts and is checked before each pause. With
        /// InternalOperationTimeout at 1000, a steadily refused connection is tried about five
        /// times (near 0, 300, 600, 900 and 1200 ms, ignoring time spent in each request) before
        /// the last failure is rethrown.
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
                    // Cleared before the call so that a success, or any rethrow, ends the loop;
                    // only the retry branch sets it back to true.
                    retryRequest = false;
                    result = IssueRequest_Internal(uriString, jsonBody, timeoutMilliseconds);
                }
                catch (Exception e)
                {
                    if (e is WebException || e is IOException)
                    {
                        // The socket error may be wrapped one or two levels deep, such as an
                        // IOException inside a WebException, so both levels are inspected.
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
                                // The bare throw rethrows the original network exception with its
                                // stack trace, not a new timeout exception.
                                if (stopwatch.ElapsedMilliseconds > applicationConfig.InternalOperationTimeout)
                                    throw;

                                Thread.Sleep(300);
                                retryRequest = true;
                                continue;
                            }
                        }

                        // Network errors with any other socket code, or with no socket error at
                        // all (such as an HTTP error status), are not retried.
                        throw;
                    }
                    else
                        throw;
                }
            }

            return result;
        }

        /// <summary>
        /// Performs exactly one POST. The path is joined to HtmlConversionServicerUri by plain
        /// string concatenation, so the two together must form a valid absolute URI or new Uri
        /// throws.
        /// </summary>
        private string IssueRequest_Internal(string uriString, string jsonString, int timeoutMilliseconds)
        {
            string result;

            var url = applicationConfig.HtmlConversionServicerUri + uriString;
            var uri = new Uri(url);
            logger.BeginRequest("POST", uriString, uri.Port, "HTMLCS");
            var request = (HttpWebRequest)WebRequest.Create(uri);
            // The bind delegate is set on the ServicePoint, which HttpWebRequest shares between
            // requests to the same host and port, so it applies to later connections to this
            // service as well.
            request.ServicePoint.BindIPEndPointDelegate = (servicePoint, remoteEndPoint, bindIPEndPointRetryCount) => RequestUtil.OnlyAllowIPv4Connections(servicePoint, remoteEndPoint, bindIPEndPointRetryCount);
            request.Method = "POST";
            request.ContentType = "application/json;charset=utf-8";
            // Four headers are added on every call: the values from NlogExtensions.GetGid and
            // GetTaskId, plus this process's name and ID.
            request.Headers.Add(string.Format("Drarivan-Gid:{0}", NlogExtensions.GetGid()));
            request.Headers.Add(string.Format("Drarivan-Parent-Name:{0}", drarivanName));
            request.Headers.Add(string.Format("Drarivan-Parent-Pid:{0}", drarivanPid));
            request.Headers.Add(string.Format("Drarivan-Parent-Taskid:{0}", NlogExtensions.GetTaskId()));
            // Zero or a negative value leaves HttpWebRequest's default timeout in place.
            // RequestServerStatus passes 5000, and RequestWholeDocument passes whatever time
            // remains before its deadline.
            if (timeoutMilliseconds > 0)
                request.Timeout = timeoutMilliseconds;
            // The body is written as UTF-8 without a byte order mark, matching the declared
            // charset. The writer is disposed before GetResponse, which closes the request stream
            // so the upload completes before the response is read.
            using (var writer = new StreamWriter(request.GetRequestStream(), new UTF8Encoding(false)))
                writer.Write(jsonString);


            // GetResponse throws WebException for error status codes and for network failures;
            // IssueRequest catches it and decides whether to retry.
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                using (var responseStream = new StreamReader(response.GetResponseStream(), new UTF8Encoding(false)))
                {
                    result = responseStream.ReadToEnd();
                    logger.EndRequest(result, true);
                }

                response.Close();
            }

            return result;
        }

        /// <summary>
        /// Sends this assembly's version to /info and returns the raw response text. It calls
        /// IssueRequest_Internal directly, so a refused connection fails at once instead of being
        /// retried, and the fixed 5000 ms timeout caps how long a status check can block. The
        /// statistics timer is disposed when the using block ends, whether the request returns or
        /// throws.
        /// </summary>
        public string RequestServerStatus()
        {
            using (var t = PccHandler.Kernel.Get<IStatisticsTimer>())
            {
                t.Begin("Time|HtmlConversionService|Status");
                var requestObject = new HtmlConversionInfoRequest
                {
                    data = new HtmlConversionInfoRequestData
                    {
                        pccisVersion = GetType().Assembly.GetName().Version.ToString(),
                    }
                };

                var content = JsonConvert.SerializeObject(requestObject);
                return IssueRequest_Internal("/info", content, 5000);
            }
        }

        /// <summary>
        /// Returns the cached full-document path and converts only when that file does not exist
        /// yet. The existence check is not a lock, so several requests may convert at once. Each
        /// writes to its own temp name, and because File.Move fails when the destination already
        /// exists, only the first rename takes effect.
        /// </summary>
        public string RequestWholeDocument(string sourceDocumentFileName, Document document, ViewingSessionProperties viewingSessionProperties, string requestedFileType, string requestedContentType, long stopTime)
        {
            var destinationFileName = GetIntermediateDocumentFileName(document, viewingSessionProperties, requestedFileType, requestedContentType);
            if (File.Exists(destinationFileName) == false)
            {
                using (var t = PccHandler.Kernel.Get<IStatisticsTimer>())
                {
                    t.Begin("Time|HtmlConversionService|WholeDocument|" + requestedFileType);
                    var sharedTempFileName = GetIntermediateDocumentTempFileName(document, viewingSessionProperties, requestedFileType, requestedContentType);
                    // The GUID goes on the file name, not the folder, so the temp file sits beside
                    // the final file and File.Move is a rename within one folder. For example, a
                    // shared temp name ending in x_Intermediate_Temp_Full.a.b becomes 32 hex
                    // digits, an underscore, then x_Intermediate_Temp_Full.a.b, in the same
                    // directory.
                    var destinationTempFileName = Path.Combine(Path.GetDirectoryName(sharedTempFileName), Guid.NewGuid().ToString("N") + "_" + Path.GetFileName(sharedTempFileName));
                    // The page number is sent as 0 with ignorePageNumber set, so this request
                    // covers the whole document rather than one page; dest tells the service where
                    // to write its output.
                    var requestObject = new HtmlConversionConvertRequest
                    {
                        data = new HtmlConversionConvertRequestData
                        {
                            src = sourceDocumentFileName,
                            pageNumber = 0,
                            ignorePageNumber = true,
                            dest = destinationTempFileName,
                        },
                    };

                    var content = JsonConvert.SerializeObject(requestObject);
                    // stopTime is an absolute deadline in milliseconds since the fixed epoch used
                    // here, so subtracting the current offset gives the time left. For example, a
                    // stopTime 4000 ms ahead gives a 4000 ms request timeout, while a deadline
                    // already passed gives zero or less.
                    var requestTimeOut = (int)(stopTime - (long)(DateTime.UtcNow - new DateTime(2013, 1, 1)).TotalMilliseconds);
                    // With no time left, the TimeoutException is thrown before any request is
                    // sent. On success the response body is discarded; the converted output is
                    // expected at the temp path that was sent as dest.
                    if (requestTimeOut > 0)
                        IssueRequest("/convert", content, requestTimeOut);
                    else
                        throw new TimeoutException("HTMLCS Whole Document has exceeded time limit for " + sourceDocumentFileName);

                    try
                    {
                        File.Move(destinationTempFileName, destinationFileName);
                    }
                    catch (IOException)
                    {
                        // Multiple threads (requests) are attempting to create the same file at the
                        // same time. Here we are simply discarding the temporary file created by this
                        // thread, which is only a little wasteful. Check to see if the temporary file still
                        // exists just in case this is really another type of error condition.
                        logger.Info("Output already created by another request. Removing temp file: {0}", destinationTempFileName);
                        if (File.Exists(destinationTempFileName)) File.Delete(destinationTempFileName);
                    }
                }
            }

            return destinationFileName;
        }

        public string RequestDocumentAttributes(string sourceDocumentFileName, ViewingSessionProperties viewingSessionProperties, long stopTime)
        {
            using (var t = PccHandler.Kernel.Get<IStatisticsTimer>())
            {
                t.Begin("Time|HtmlConversionService|PageCount");
                var requestObject = new HtmlConversionDocumentAttributesRequest
                {
                    data = new HtmlConversionDocumentAttributesRequestData
                    {
                        src = sourceDocumentFileName,
                    },
                };

                var content = JsonConvert.SerializeObject(requestObject);
                var requestTimeOut = (int)(stopTime - (long)(DateTime.UtcNow - new DateTime(2013, 1, 1)).TotalMilliseconds);
                if (requestTimeOut > 0)
                    return IssueRequest("/documentAttributes", content, requestTimeOut);
                else
                    throw new TimeoutException("HTMLCS Page Count has exceeded time limit for " + sourceDocumentFileName);
            }
        }

        public bool CanSupportDocumentType(string extension)
        {
            return docTypes.Contains(extension);
        }

        /// <summary>
        /// Removes this instance's cache folder for the document, and a missing folder counts as
        /// success. The file list is copied into an array before anything is deleted, so the folder
        /// is not enumerated while it changes. The files must go first because Directory.Delete
        /// without the recursive flag removes only an empty folder. A failed delete surfaces as an
        /// exception rather than a false result.
        /// </summary>
        public bool DeleteCachedFiles(Document document)
        {
            var path = GetDocumentFolder(document);
            if (Directory.Exists(path) == false)
                return true;
            foreach (var file in Directory.EnumerateFiles(path).ToArray())
                File.Delete(file);
            Directory.Delete(path);
            return true;
        }

        /// <summary>
        /// Builds the same path as GetIntermediatePageFileName, but with the literal text
        /// {pageNumber} where the zero-based page index would go. For example,
        /// &lt;base&gt;_Intermediate_{pageNumber}.png rather than &lt;base&gt;_Intermediate_3.png
        /// for page index 3.
        /// </summary>
        public string GetIntermediatePageFileNameTemplate(Page page, ViewingSessionProperties viewingSessionProperties, string extension)
        {
            return GetDocumentBaseFileName(page.Document, viewingSessionProperties) + "_Intermediate_{pageNumber}." + extension;
        }

        /// <summary>
        /// Full-document names put both extensions at the end: intermediate "a" and content "b"
        /// give &lt;base&gt;_Intermediate_Full.a.b. The temp variant below differs only by _Temp_,
        /// so both files land in the same folder.
        /// </summary>
        public string GetIntermediateDocumentFileName(Document document, ViewingSessionProperties viewingSessionProperties, string intermediateExtension, string contentExtension)
        {
            var documentBaseFileName = GetDocumentBaseFileName(document, viewingSessionProperties);
            return string.Format("{0}{1}.{2}.{3}", documentBaseFileName, "_Intermediate_Full", intermediateExtension, contentExtension);
        }

        public string GetIntermediateDocumentTempFileName(Document document, ViewingSessionProperties viewingSessionProperties, string intermediateExtension, string contentExtension)
        {
            var documentBaseFileName = GetDocumentBaseFileName(document, viewingSessionProperties);
            return string.Format("{0}{1}.{2}.{3}", documentBaseFileName, "_Intermediate_Temp_Full", intermediateExtension, contentExtension);
        }

        public string GetIntermediatePageFileName(Page page, ViewingSessionProperties viewingSessionProperties, string intermediateExtension)
        {
            var documentBaseFileName = GetDocumentBaseFileName(page.Document, viewingSessionProperties);
            return documentBaseFileName + "_Intermediate_" + page.ZeroBasedPageNumber + "." + intermediateExtension;
        }

        /// <summary>
        /// Page temp names insert _Temp_ before the page index, as in
        /// &lt;base&gt;_Intermediate_Temp_3.ext. The Alternate methods below follow the same
        /// pattern with _Alternate_ in place of _Intermediate_.
        /// </summary>
        public string GetIntermediatePageTempFileName(Page page, ViewingSessionProperties viewingSessionProperties, string extension)
        {
            var documentBaseFileName = GetDocumentBaseFileName(page.Document, viewingSessionProperties);
            return documentBaseFileName + "_Intermediate_Temp_" + page.ZeroBasedPageNumber + "." + extension;
        }

        public string GetIntermediatePageTempFileNameTemplate(Page page, ViewingSessionProperties viewingSessionProperties, string extension)
        {
            return GetDocumentBaseFileName(page.Document, viewingSessionProperties) + "_Intermediate_Temp_{pageNumber}." + extension;
        }

        public string GetAlternateIntermediatePageFileName(Page page, ViewingSessionProperties viewingSessionProperties, string extension)
        {
            var documentBaseFileName = GetDocumentBaseFileName(page.Document, viewingSessionProperties);
            return documentBaseFileName + "_Alternate_" + page.ZeroBasedPageNumber + "." + extension;
        }

        public string GetAlternateIntermediatePageTempFileName(Page page, ViewingSessionProperties viewingSessionProperties, string extension)
        {
            var documentBaseFileName = GetDocumentBaseFileName(page.Document, viewingSessionProperties);
            return documentBaseFileName + "_Alternate_Temp_" + page.ZeroBasedPageNumber + "." + extension;
        }

        public string GetAlternateIntermediatePageTempFileNameTemplate(Page page, ViewingSessionProperties viewingSessionProperties, string extension)
        {
            return GetDocumentBaseFileName(page.Document, viewingSessionProperties) + "_Alternate_Temp_{pageNumber}." + extension;
        }

        /// <summary>
        /// Advances the caller's loop state through its ref arguments, keeping the counter, the
        /// Page and the file name consistent after one call. The counter is incremented, a new Page
        /// is built for the redirected document with that number, and the name is recomputed from
        /// the new Page. For example, pageNumber 2 becomes 3, and the name is rebuilt from the Page
        /// created with 3.
        /// </summary>
        public void MoveToNextIntermediateFile(Document redirectedDocument, ref int pageNumber, ref Page page, ref string intermediateFileName, ViewingSessionProperties viewingSessionProperties, string extension)
        {
            ++pageNumber;
            page = new Page(redirectedDocument, pageNumber);
            intermediateFileName = GetIntermediatePageFileName(page, viewingSessionProperties, extension);
        }

        /// <summary>
        /// The per-document folder inside this instance's GUID folder; DeleteCachedFiles removes
        /// exactly this folder.
        /// </summary>
        private string GetDocumentFolder(Document document)
        {
            return Path.Combine(tempFolder, document.DocumentID);
        }

        /// <summary>
        /// Every cache name starts here: the session's unique name inside the document folder.
        /// Different viewing sessions of one document therefore get separate files within one
        /// shared folder.
        /// </summary>
        private string GetDocumentBaseFileName(Document document, ViewingSessionProperties viewingSessionProperties)
        {
            return Path.Combine(GetDocumentFolder(document), viewingSessionProperties.GetUniqueName());
        }
    }
}
