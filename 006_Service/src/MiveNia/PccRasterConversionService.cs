/*
 * Sends JSON POST requests to a raster conversion service and places the files it produces
 * (converted pages, alternate pages, scaled pages and tiles) in a temp folder unique to this
 * instance. The page, scaled-page and tile methods follow the same steps. They work out the
 * milliseconds left before a deadline and name a temporary destination file. They send the request
 * through IssueRequest, which retries refused or reset connections until the configured internal
 * operation timeout, and then move the temp file to its final name. Every file name comes from
 * GetDocumentBaseFileName, so a document's outputs share one folder, and DeleteCachedFiles removes
 * that folder. RequestServerStatus and RequestDocumentAttributes return the raw response body and
 * write no file.
 */
using CommonCode;
using Newtonsoft.Json;
using Ninject;
using NLog;
using Service.Infrastructure;
using ServiceHost.HttpHandlers.MiveNia;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace MiveNia {
    /// <summary>
    /// Provides APIs to the RCS API.
    /// </summary>
    class PccRasterConversionService : IPccRasterConversionService, IPccBaseConversionService {
        /// <summary>
        /// Static logger shared by all instances; IssueRequest_Internal uses it to bracket each
        /// HTTP call with BeginRequest and EndRequest.
        /// </summary>
        private static Logger logger = LogManager.GetCurrentClassLogger();
        
        private readonly IApplicationConfig applicationConfig;
        private readonly IRunningInstanceStateRepository runningInstanceStateRepository;
        private readonly IViewingSessionPropertiesRepository viewingSessionPropertiesRepository;
        /// <summary>
        /// Sent with every request as the Drarivan-Parent-Name header.
        /// </summary>
        private string drarivanName = "PCCIS";
        /// <summary>
        /// Process id, read once per instance and sent as the Drarivan-Parent-Pid header.
        /// </summary>
        private int drarivanPid = Process.GetCurrentProcess().Id;
        /// <summary>
        /// Root of this instance's file cache, set once in the constructor; every document folder
        /// and output file name is built under it.
        /// </summary>
        private readonly string tempFolder;

        /// <summary>
        /// Constructor.
        /// </summary>
        public PccRasterConversionService(IViewingSessionPropertiesRepository viewingSessionPropertiesRepository, IApplicationConfig applicationConfig, IRunningInstanceStateRepository runningInstanceStateRepository) {
            this.applicationConfig = applicationConfig;
            this.runningInstanceStateRepository = runningInstanceStateRepository;
            this.viewingSessionPropertiesRepository = viewingSessionPropertiesRepository;
            // A fresh GUID in "D" form (hyphenated hex) gives each instance its own subfolder, for
            // example ConversionServiceTempFolder\3f2a...-...\, so two instances do not write to
            // the same cache paths.
            tempFolder = Path.Combine(this.applicationConfig.ConversionServiceTempFolder, Guid.NewGuid().ToString("D"));
        }

        /// <summary>
        /// Issue the actual request, retrying while RCS refuses or resets the connection.
        /// </summary>
        string IssueRequest(string uriString, string jsonBody, int timeoutMilliseconds = 0) {
            string responseBody = null;
            bool sendNew;
            // Times the whole retry loop across all attempts, not a single request, so it can be
            // compared with InternalOperationTimeout.
            Stopwatch stopWatch = new Stopwatch();
            stopWatch.Start();
            do {
                sendNew = false;
                try {
                    responseBody = IssueRequest_Internal(uriString, jsonBody, timeoutMilliseconds);
                }
                catch (Exception e) when (e is WebException || e is IOException) {
                    // The socket error can sit one or two levels below the caught exception, for
                    // example an IOException wrapped inside a WebException, so both levels are
                    // checked.
                    var socketException = e.InnerException as SocketException;
                    if (socketException == null && e.InnerException != null) {
                        socketException = e.InnerException.InnerException as SocketException;
                    }
                    // 10061 and 10054 are the Winsock codes for connection refused and connection
                    // reset. Any other error, or no socket error at all, is rethrown at once
                    // without a retry.
                    if (socketException != null && (socketException.ErrorCode == 10061 || socketException.ErrorCode == 10054)) {
                        // Once the total elapsed time passes InternalOperationTimeout (in
                        // milliseconds), the last error is rethrown with its original stack. Each
                        // retry still passes the same per-request timeout.
                        if (stopWatch.ElapsedMilliseconds > applicationConfig.InternalOperationTimeout) {
                            throw;
                        }
                        // A 300 ms pause between attempts. With an InternalOperationTimeout of
                        // 3000 ms, that allows at most about ten retries of refused connections.
                        Thread.Sleep(300);
                        sendNew = true;
                    }
                    else {
                        throw;
                    }
                }
            } while (sendNew);
            return responseBody;
        }

        /// <param name="timeoutMilliseconds">Anything less than or equal to 0 will be ignored</param>
        string IssueRequest_Internal(string uriString, string jsonString, int timeoutMilliseconds) {
            HttpWebRequest request = null;
            string responseString = null;
            Uri uri = new Uri(applicationConfig.RasterConversionServicerUri + uriString);
            logger.BeginRequest("POST", uriString, uri.Port, "RCS");
            request = (HttpWebRequest)WebRequest.Create(uri);
            // The delegate is set on the ServicePoint, which .NET shares among requests to the
            // same host, so it affects every request sent to that endpoint.
            request.ServicePoint.BindIPEndPointDelegate = RequestUtil.OnlyAllowIPv4Connections;
            request.Method = "POST";
            request.ContentType = "application/json;charset=utf-8";
            // These headers carry the current log correlation ids and the parent process name and
            // pid, so the service's logs can be tied back to this process.
            request.Headers.Add(string.Format("Drarivan-Gid:{0}", NlogExtensions.GetGid()));
            request.Headers.Add(string.Format("Drarivan-Parent-Name:{0}", drarivanName));
            request.Headers.Add(string.Format("Drarivan-Parent-Pid:{0}", drarivanPid));
            request.Headers.Add(string.Format("Drarivan-Parent-Taskid:{0}", NlogExtensions.GetTaskId()));
            // A value of zero or less leaves HttpWebRequest's default timeout in place.
            if (timeoutMilliseconds > 0) {
                request.Timeout = timeoutMilliseconds;
            }

            // UTF8Encoding(false) writes no byte-order mark, matching the charset=utf-8 content
            // type. Disposing the writer closes the request stream, and that must happen before
            // GetResponse.
            using (StreamWriter sw = new StreamWriter(request.GetRequestStream(), new UTF8Encoding(false))) {
                sw.Write(jsonString);
            }

            // GetResponse throws WebException for error status codes. IssueRequest retries those
            // only when a refused or reset socket error lies underneath.
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
                using (StreamReader sr = new StreamReader(response.GetResponseStream(), new UTF8Encoding(false))) {
                    responseString = sr.ReadToEnd();
                    // The response body is logged before it is returned.
                    logger.EndRequest(responseString, true);
                }
                response.Close();
            }

            return responseString;
        }

        /// <summary>
        /// Request server status from RCS.
        /// </summary>
        public string RequestServerStatus() {
            // The timer is disposed when the using block ends, so the measured time includes the
            // whole HTTP call.
            using (IStatisticsTimer perfTimer = PccHandler.Kernel.Get<IStatisticsTimer>()) {
                perfTimer.Begin("Time|RasterConversionService|Status");
                // The request body carries only this assembly's version.
                string jsonString = JsonConvert.SerializeObject(new RasterConversionInfoRequest() {
                    data = new RasterConversionInfoRequestData() {
                        pccisVersion = this.GetType().Assembly.GetName().Version.ToString()
                    }
                });
                // Calls IssueRequest_Internal directly with a fixed 5000 ms timeout, so a refused
                // connection fails at once instead of being retried.
                return IssueRequest_Internal("/info", jsonString, 5000);
            }
        }

        /// <summary>
        /// Converts one page into requestedFileType. The result is written first to an
        /// "_Intermediate_Temp_" file and then moved to the "_Intermediate_" name, which the method
        /// returns.
        /// </summary>
        public string RequestSinglePage(string sourceDocumentFileName, Page page, Service.Domain.ViewingSession viewingSession, string requestedFileType, long stopTime, PageSourceType pageSourceType, Func<int> getPageCount) {
            using (IStatisticsTimer perfTimer = PccHandler.Kernel.Get<IStatisticsTimer>()) {
                perfTimer.Begin("Time|RasterConversionService|ConvertPage|" + requestedFileType);
                ViewingSessionProperties viewingSessionProperties = viewingSession.GetCreationProperties();
                string intermediateFileName = GetIntermediatePageFileName(page, viewingSessionProperties, requestedFileType);
                string tempIntermediateFileName = GetIntermediatePageTempFileName(page, viewingSessionProperties, requestedFileType);
                int pageNumber; // 0 - 99 for formats that have multi-page, pageSourceType = intermediate files are always 0
                pageNumber = pageSourceType == PageSourceType.Intermediate ? 0 : page.ZeroBasedPageNumber;

                DateTime end = DateTime.UtcNow;
                // stopTime is a deadline in milliseconds since 2013-01-01 UTC. If the deadline is
                // 5000 ms after now, timeoutLeft is 5000, and that value serves as both the HTTP
                // timeout and the cacheTimeout sent to the service.
                int timeoutLeft = (int)(stopTime - ((long)(end - new DateTime(2013, 1, 1)).TotalMilliseconds));

                string uriString = "/convert";
                RasterConversionConvertRequest request = new RasterConversionConvertRequest() {
                    data = new RasterDataConversionConvertRequestData() {
                        src = sourceDocumentFileName,
                        dest = tempIntermediateFileName,
                        destFormat = requestedFileType,
                        pageNumber = pageNumber,
                        password = viewingSessionProperties.password,
                        cacheTimeout = timeoutLeft
                    }
                };
                // Watermark data is looked up for this page within the same deadline. A null
                // result sends the request without watermarks.
                WatermarkPropertiesInternal watermarkProperties = viewingSession.GetWatermarkData(page, stopTime, getPageCount);
                if (watermarkProperties != null) {
                    request.data.watermarks = watermarkProperties.watermarks;
                }

                string jsonString = JsonConvert.SerializeObject(request);
                // If the deadline has already passed, nothing is sent and no file is moved. The
                // caller gets a TimeoutException instead.
                if (timeoutLeft > 0) {
                    IssueRequest(uriString, jsonString, timeoutLeft);
                }
                else {
                    throw new TimeoutException("RCS Convert Page has exceeded time limit for " + sourceDocumentFileName);
                }
                // The file appears under its final name only after the service has answered.
                // File.Move throws if the temp file is missing or if the final name already
                // exists.
                File.Move(tempIntermediateFileName, intermediateFileName);
                return intermediateFileName;
            }
        }

        /// <summary>
        /// Follows the same steps as RequestSinglePage, but writes to "_Alternate_" file names and
        /// records its time under a separate timer label.
        /// </summary>
        public string RequestAlternatePage(string sourceDocumentFileName, Page page, Service.Domain.ViewingSession viewingSession, string requestedFileType, long stopTime, PageSourceType pageSourceType, Func<int> getPageCount) {
            using (IStatisticsTimer perfTimer = PccHandler.Kernel.Get<IStatisticsTimer>()) {
                perfTimer.Begin("Time|RasterConversionService|AlternatePage|" + requestedFileType);
                ViewingSessionProperties viewingSessionProperties = viewingSession.GetCreationProperties();
                string alternateFileName = GetAlternateIntermediatePageFileName(page, viewingSessionProperties, requestedFileType);
                string tempAlternateFileName = GetAlternateIntermediatePageTempFileName(page, viewingSessionProperties, requestedFileType);
                int pageNumber; // 0 - 99 for formats that have multi-page, pageSourceType = intermediate files are always 0
                pageNumber = pageSourceType == PageSourceType.Intermediate ? 0 : page.ZeroBasedPageNumber;

                DateTime end = DateTime.UtcNow;
                int timeoutLeft = (int)(stopTime - ((long)(end - new DateTime(2013, 1, 1)).TotalMilliseconds));

                string uriString = "/convert";
                RasterConversionConvertRequest request = new RasterConversionConvertRequest() {
                    data = new RasterDataConversionConvertRequestData() {
                        src = sourceDocumentFileName,
                        dest = tempAlternateFileName,
                        destFormat = requestedFileType,
                        pageNumber = pageNumber,
                        password = viewingSessionProperties.password,
                        cacheTimeout = timeoutLeft
                    }
                };
                WatermarkPropertiesInternal watermarkProperties = viewingSession.GetWatermarkData(page, stopTime, getPageCount);
                if (watermarkProperties != null) {
                    request.data.watermarks = watermarkProperties.watermarks;
                }

                string jsonString = JsonConvert.SerializeObject(request);
                if (timeoutLeft > 0) {
                    IssueRequest(uriString, jsonString, timeoutLeft);
                }
                else {
                    throw new TimeoutException("RCS Alternate Page has exceeded time limit for " + sourceDocumentFileName);
                }
                File.Move(tempAlternateFileName, alternateFileName);
                return alternateFileName;
            }
        }

        /// <summary>
        /// Asks for document attributes with confidence 100 and returns the raw JSON response body.
        /// No file is written or moved.
        /// </summary>
        public string RequestDocumentAttributes(string sourceDocumentFileName, ViewingSessionProperties viewingSessionProperties, long stopTime) {
            using (IStatisticsTimer perfTimer = PccHandler.Kernel.Get<IStatisticsTimer>()) {
                perfTimer.Begin("Time|RasterConversionService|PageCount");
                string uriString = "/documentAttributes";
                string jsonString0 = JsonConvert.SerializeObject(new RasterConversionDocumentAttributesRequest() {
                    data = new RasterConversionDocumentAttributesRequestData() {
                        confidence = 100,
                        src = sourceDocumentFileName
                    }
                });

                DateTime end = DateTime.UtcNow;
                int timeoutLeft = (int)(stopTime - ((long)(end - new DateTime(2013, 1, 1)).TotalMilliseconds));
                if (timeoutLeft > 0) {
                    return IssueRequest(uriString, jsonString0, timeoutLeft);
                }
                else {
                    throw new TimeoutException("RCS Page Count has exceeded time limit for " + sourceDocumentFileName);
                }
            }
        }

        /// <param name="requestedFileType">png or pdf</param>
        public string RequestScaledPage(string intermediatePageFileName, Page page, double scale, ViewingSessionProperties viewingSessionProperties, string requestedFileType, long stopTime) {
            using (IStatisticsTimer perfTimer = PccHandler.Kernel.Get<IStatisticsTimer>()) {
                perfTimer.Begin("Time|RasterConversionService|ScaledPage|" + requestedFileType);
                // The final and temp names both embed the scale as given, without the small offset
                // added in the request. A scale of 0.5 is sent as 0.5000001 but named "_0.5".
                string fileName = GetScaledPageFileName(page, scale, viewingSessionProperties, requestedFileType);
                string tempFileName = GetScaledPageTempFileName(page, scale, viewingSessionProperties, requestedFileType);
                int pageNumber = page.ZeroBasedPageNumber;

                DateTime end = DateTime.UtcNow;
                int timeoutLeft = (int)(stopTime - ((long)(end - new DateTime(2013, 1, 1)).TotalMilliseconds));

                string uriString = "/scale";
                string jsonString = JsonConvert.SerializeObject(new RasterConversionScaleRequest() {
                    data = new RasterDataConversionScaleRequestData() {
                        src = intermediatePageFileName,
                        scale = scale + 0.0000001, // RCS doesn't like if its the same as a percent value. This fixes the issue.
                        destFormat = requestedFileType,
                        dest = tempFileName,
                        cacheTimeout = timeoutLeft
                    }
                });
                if (timeoutLeft > 0) {
                    IssueRequest(uriString, jsonString, timeoutLeft);
                }
                else {
                    throw new TimeoutException("RCS Scaled Page has exceeded time limit for " + intermediatePageFileName);
                }
                // Like the other conversions, the result is renamed only after the service has
                // answered.
                File.Move(tempFileName, fileName);
                return fileName;
            }
        }

        /// <param name="requestedFileType">png or pdf</param>
        public string RequestScaledTile(string intermediatePageFileName, Page page, double scale, int x, int y, int width, int height, ViewingSessionProperties viewingSessionProperties, string requestedFileType, long stopTime) {
            using (IStatisticsTimer perfTimer = PccHandler.Kernel.Get<IStatisticsTimer>()) {
                perfTimer.Begin("Time|RasterConversionService|ScaledTile|" + requestedFileType);
                // Tile names include the scale, x, y, width and height, so each region is cached
                // separately. For example, page index 0, scale 0.5, x 0, y 256 and a 256×256 png
                // tile give base_Tile_1_0.5_0_256_256_256.png.
                string fileName = GetTileFileName(page, scale, x, y, width, height, viewingSessionProperties, requestedFileType);
                string tempFileName = GetTileTempFileName(page, scale, x, y, width, height, viewingSessionProperties, requestedFileType);

                int pageNumber = page.ZeroBasedPageNumber;

                DateTime end = DateTime.UtcNow;
                int timeoutLeft = (int)(stopTime - ((long)(end - new DateTime(2013, 1, 1)).TotalMilliseconds));

                string uriString = "/tile";
                string jsonString = JsonConvert.SerializeObject(new RasterConversionTileRequest() {
                    data = new RasterDataConversionTileRequestData() {
                        src = intermediatePageFileName,
                        x = x,
                        y = y,
                        width = width,
                        height = height,
                        scale = scale + 0.0000001, // RCS doesn't like if its the same as a percent value. This fixes the issue.
                        destFormat = requestedFileType,
                        dest = tempFileName,
                        cacheTimeout = timeoutLeft
                    }
                });
                if (timeoutLeft > 0) {
                    IssueRequest(uriString, jsonString, timeoutLeft);
                }
                else {
                    throw new TimeoutException("RCS Tile has exceeded time limit for " + intermediatePageFileName);
                }
                // Moves the finished tile to its final name only after the service has answered.
                File.Move(tempFileName, fileName);
                return fileName;
            }
        }

        /// <summary>
        /// Page numbers in file names are 1-based. A ZeroBasedPageNumber of 2 with "png" gives
        /// base_Intermediate_3.png.
        /// </summary>
        public string GetIntermediatePageFileName(Page page, ViewingSessionProperties viewingSessionProperties, string intermediateExtension) {
            string fileName = GetDocumentBaseFileName(page.Document, viewingSessionProperties);
            return fileName + "_Intermediate_" + (page.ZeroBasedPageNumber + 1).ToString() + "." + intermediateExtension;
        }

        /// <summary>
        /// The temp name differs from the final name only by the "_Temp_" infix, so the later
        /// File.Move stays within the same folder.
        /// </summary>
        public string GetIntermediatePageTempFileName(Page page, ViewingSessionProperties viewingSessionProperties, string extension) {
            string fileName = GetDocumentBaseFileName(page.Document, viewingSessionProperties);
            return fileName + "_Intermediate_Temp_" + (page.ZeroBasedPageNumber + 1).ToString() + "." + extension;
        }

        public string GetAlternateIntermediatePageFileName(Page page, ViewingSessionProperties viewingSessionProperties, string extension) {
            string fileName = GetDocumentBaseFileName(page.Document, viewingSessionProperties);
            return fileName + "_Alternate_" + (page.ZeroBasedPageNumber + 1).ToString() + "." + extension;
        }

        public string GetAlternateIntermediatePageTempFileName(Page page, ViewingSessionProperties viewingSessionProperties, string extension) {
            string fileName = GetDocumentBaseFileName(page.Document, viewingSessionProperties);
            return fileName + "_Alternate_Temp_" + (page.ZeroBasedPageNumber + 1).ToString() + "." + extension;
        }

        string GetScaledPageFileName(Page page, double scale, ViewingSessionProperties viewingSessionProperties, string extension) {
            var fileName = GetDocumentBaseFileName(page.Document, viewingSessionProperties);
            // scale.ToString() follows the current thread culture, so 0.5 can become "0,5" in the
            // file name under some cultures.
            return fileName + "_ScaledPage_" + (page.ZeroBasedPageNumber + 1).ToString() + "_" + scale.ToString() + "." + extension;
        }

        string GetScaledPageTempFileName(Page page, double scale, ViewingSessionProperties viewingSessionProperties, string extension) {
            var fileName = GetDocumentBaseFileName(page.Document, viewingSessionProperties);
            return fileName + "_ScaledPage_Temp_" + (page.ZeroBasedPageNumber + 1).ToString() + "_" + scale.ToString() + "." + extension;
        }

        string GetTileFileName(Page page, double scale, int x, int y, int width, int height, ViewingSessionProperties viewingSessionProperties, string requestedFileType) {
            var fileName = GetDocumentBaseFileName(page.Document, viewingSessionProperties);
            return fileName + "_Tile_" + (page.ZeroBasedPageNumber + 1).ToString() + "_" + scale.ToString() + "_" + x.ToString() + "_" + y.ToString() + "_" + width.ToString() + "_" + height.ToString() + "." + requestedFileType;
        }

        string GetTileTempFileName(Page page, double scale, int x, int y, int width, int height, ViewingSessionProperties viewingSessionProperties, string requestedFileType) {
            var fileName = GetDocumentBaseFileName(page.Document, viewingSessionProperties);
            return fileName + "_Tile_Temp_" + (page.ZeroBasedPageNumber + 1).ToString() + "_" + scale.ToString() + "_" + x.ToString() + "_" + y.ToString() + "_" + width.ToString() + "_" + height.ToString() + "." + requestedFileType;
        }

        /// <summary>
        /// Updates the caller's three ref values together. It increments pageNumber, builds a new
        /// Page on redirectedDocument with it, and recomputes the intermediate file name for that
        /// page.
        /// </summary>
        public void MoveToNextIntermediateFile(Document redirectedDocument, ref int pageNumber, ref Page page, ref string intermediateFileName, ViewingSessionProperties viewingSessionProperties, string extension) {
            pageNumber = pageNumber + 1;
            page = new Page(redirectedDocument, pageNumber);
            intermediateFileName = GetIntermediatePageFileName(page, viewingSessionProperties, extension);
        }

        /// <summary>
        /// Returns true both when the folder does not exist and after deleting it; failures surface
        /// as exceptions. Only files directly inside the folder are deleted, and the non-recursive
        /// Directory.Delete throws if any subfolder remains.
        /// </summary>
        public bool DeleteCachedFiles(Document document) {
            string cacheFolderPath = GetDocumentFolder(document);
            if (!Directory.Exists(cacheFolderPath)) {
                return true;
            }
            // ToArray takes the full list of files before any deletion starts.
            foreach (var filePath in Directory.EnumerateFiles(cacheFolderPath).ToArray()) {
                File.Delete(filePath);
            }
            Directory.Delete(cacheFolderPath);
            return true;
        }

        /// <summary>
        /// The match ignores case but expects no leading dot: "TIFF" matches, ".tiff" does not. A
        /// null extension throws. The list is rebuilt on every call.
        /// </summary>
        public bool CanSupportDocumentType(string extension) {
            var supported = new List<string> { "dcm", "dcim", "dicm", "dicom",
                "jpg", "jpeg", "tif", "tiff", "bmp", "dib", "png",
                "wmf", "emf", "wmz", "emz", "gif", "psd", "psb",
                "pcx", "dcx", "cal", "cals", "ras", "ncr", "tga",
                "tpic", "ico", "pcd", "pct", "pic", "pict", "xwd",
                "sgi", "cur", "wbmp", "cut", "sct", "wpg", "xbm",
                "pbm", "pgm", "ppm", "ras", "img", "jp2", "jpx", "heif"};
            return supported.Contains(extension.ToLowerInvariant());
        }

        string GetDocumentFolder(Document document) {
            // Every file for a document lives in tempFolder\DocumentID.
            string fileDirectory = Path.Combine(tempFolder, document.DocumentID);
            return fileDirectory;
        }

        string GetDocumentBaseFileName(Document document, ViewingSessionProperties viewingSessionProperties) {
            string documentFolder = GetDocumentFolder(document);
            // The unique name comes from the session properties, so the same document viewed with
            // different session settings gets separate cached files.
            string baseName = ViewingSessionPropertiesExtensions.GetUniqueName(viewingSessionProperties);
            string baseFileName = Path.Combine(documentFolder, baseName);
            return baseFileName;
        }
    }
}
