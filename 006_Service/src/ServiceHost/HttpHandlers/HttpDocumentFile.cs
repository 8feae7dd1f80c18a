/*
 * Serves the single source document of a viewing session: PUT stores the uploaded request body and
 * GET streams the stored document back. Both branches time the request with a disposable
 * statistics timer and resolve the session from the id in the URL match. They stop early when the
 * base-class session check returns true. Failures raised as EndUserException become an error
 * response through RespondWithEndUserException, while other exceptions, including the one for
 * unsupported methods, leave the handler. ShouldThrowSessionError narrows the base rule so that a
 * session aborted for having too many pages does not count as a session error here.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using Ninject;
using Service.Domain;
using Service.Infrastructure;

using System.Text.RegularExpressions;
using CommonCode;
using MySystem.Web;
using MiveNia;
using ServiceHost.HttpHandlers.MiveNia;
using NLog;

namespace ServiceHost.HttpHandlers
{
    class HttpDocumentFile : PccHandler
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public override void ProcessRequest(HttpContextBase context, Match match)
        {
            // The timer is disposed when the using block ends, which covers the early returns and
            // any exception that escapes.
            using (var statistics = Kernel.Get<IStatisticsTimer>())
            {
                if (context.Request.HttpMethod == "PUT")
                {
                    statistics.Begin("Time|Http|DocumentFile|Put", "Http|DocumentFile|Put");
                    logger.ReqInput(context.Request.QueryString);
                    // The first id value only goes into the statistics label; the second, exact
                    // value is the one the session is looked up by.
                    var publicViewingSessionId = GetStringFromUrl(context, match, "ViewingSessionId");
                    var viewingSessionId = GetExactStringFromUrl(context, match, "ViewingSessionId");
                    var fileExtension = context.Request.QueryString["FileExtension"];
                    var inputString =
                            string.Format("ViewingSessionId='{0}', FileExtension='{1}', ContentLength: '{2} bytes'",
                                          publicViewingSessionId, fileExtension, context.Request.ContentLength);
                    statistics.LabelAsExternalTask("PUT Document File", inputString,
                                                   ApiV1.ConstructHttpMetricName(context,
                                                                                 "viewingsession_id_sourcefile"));
                    try
                    {
                        var appConfig = Kernel.Get<IApplicationConfig>();
                        var sessionPropertiesRepository = Kernel.Get<IViewingSessionPropertiesRepository>();
                        var viewingSession = sessionPropertiesRepository.GetViewingSessionFromPublicId(viewingSessionId);
                        statistics.AssociateWithViewingSession(viewingSession);
                        // The input stream is taken here but is read only by the repository's
                        // Write call further down, after every check has passed.
                        Stream requestContent = context.Request.InputStream;

                        // When the check returns true the handler returns at once and writes no
                        // response of its own, so nothing is stored.
                        if (VerifySessionIsValid(logger, viewingSession, context))
                        {
                            return;
                        }

                        // A missing or empty FileExtension skips both checks below and is passed
                        // to Write as it is.
                        if (!string.IsNullOrEmpty(fileExtension))
                        {
                            // The extension must be given without its dot, e.g. "pdf"; ".pdf"
                            // reports InvalidFileExtension and throws an ArgumentException, which
                            // the EndUserException catch below does not handle, so it leaves the
                            // handler.
                            if (fileExtension.StartsWith("."))
                            {
                                viewingSession.ReportError("InvalidFileExtension", 100);
                                throw new ArgumentException("The file extension should not begin with a period",
                                                            "FileExtension");
                            }
                            // The configured value is a regular expression, and ".*" turns the
                            // test off. Both sides are lowercased, and Regex.Match is unanchored,
                            // so a pattern such as "pdf|docx" also accepts "xpdf" unless it
                            // carries ^ and $ anchors.
                            if (appConfig.ViewingSessionPropertyDocumentExtension != ".*")
                            {
                                if (
                                    !Regex.Match(fileExtension.ToLowerInvariant(),
                                                 appConfig.ViewingSessionPropertyDocumentExtension.ToLowerInvariant())
                                         .Success)
                                {
                                    viewingSession.ReportError("FileExtensionContainsIllegalValue", 100);
                                    throw new EndUserException(
                                        "DocumentExtension does not pass ViewingSessionPropertyDocumentExtension test criterion.");
                                }
                            }
                        }

                        // A session that already holds an Original or Revised comparison document
                        // is refused a plain upload with 480 IncorrectUsage.
                        var documentFileRepository = Kernel.Get<IDocumentFileRepository>();
                        if (
                            documentFileRepository.ComparisonSourceDocumentIsUploaded(viewingSession.Id,
                                                                                      ComparisonSourceDocumentType.
                                                                                          Original) ||
                            documentFileRepository.ComparisonSourceDocumentIsUploaded(viewingSession.Id,
                                                                                      ComparisonSourceDocumentType.
                                                                                          Revised))
                        {
                            viewingSession.ReportError("IncorrectUsage", 100);
                            throw new EndUserException(480, new Error { ErrorCode = "IncorrectUsage" });
                        }

                        try
                        {
                            // fileExtension is passed by ref, so Write can replace the caller's
                            // value.
                            documentFileRepository.Write(viewingSession, requestContent, ref fileExtension);
                        }
                        catch (EndUserException ex)
                        {
                            // A write that fails with an EndUserException ends the session. The
                            // error is reported, and the session is stopped with the exception's
                            // status, error number and message. The same exception is then
                            // rethrown so the outer catch still sends it to the client.
                            viewingSession.ReportError(ex.ErrorCode, 100);
                            var endProps = new DocumentAbortedNotificationParameters
                                               {
                                                   httpStatus = ex.HttpStatus,
                                                   drarivanErrorNumber = ex.DrarivanErrorNumber,
                                                   endUserMessage = ex.Message,
                                                   serverLogMessage = "Document upload failed: " + ex
                                               };

                            sessionPropertiesRepository.StopViewingSession(viewingSession.Id, endProps);
                            throw;
                        }
                        // Reached only when Write returned normally; the response has no body,
                        // just 200 with caching turned off.
                        context.Response.StatusCode = 200;
                        context.Response.Cache.SetCacheability(HttpCacheability.NoCache);
                        statistics.LabelAsSuccessful();
                    }
                    catch (EndUserException e)
                    {
                        // Handles EndUserExceptions from the checks and the rethrown write failure
                        // alike.
                        RespondWithEndUserException(logger, context, e, true);
                    }
                }
                else if (context.Request.HttpMethod == "GET")
                {
                    statistics.Begin("Time|Http|DocumentFile|Get", "Http|DocumentFile|Get");
                    var publicViewingSessionId = GetStringFromUrl(context, match, "ViewingSessionId");
                    var viewingSessionId = GetExactStringFromUrl(context, match, "ViewingSessionId");
                    // The quotes are trimmed only for the logged string; the filename used in the
                    // header below keeps the raw query value.
                    var contentDispositionFilename = context.Request.QueryString["ContentDispositionFilename"];
                    var inputString =
                            string.Format("ViewingSessionId='{0}', ContentDispositionFilename='{1}'",
                                          publicViewingSessionId,
                                          string.IsNullOrEmpty(contentDispositionFilename)
                                              ? ""
                                              : contentDispositionFilename.Trim('"'));
                    statistics.LabelAsExternalTask("GET Document File", inputString,
                                                   ApiV1.ConstructHttpMetricName(context,
                                                                                 "viewingsession_id_sourcefile"));
                    // Declared outside the try so the finally block can close whatever stream was
                    // opened.
                    Stream returnStream = null;
                    try
                    {
                        var appConfig = Kernel.Get<IApplicationConfig>();
                        var sessionPropertiesRepository = Kernel.Get<IViewingSessionPropertiesRepository>();
                        var viewingSession = sessionPropertiesRepository.GetViewingSessionFromPublicId(viewingSessionId);
                        statistics.AssociateWithViewingSession(viewingSession);

                        // GET uses VerifySessionIsAvailable where PUT uses VerifySessionIsValid; a
                        // true result again means return with nothing written.
                        if (VerifySessionIsAvailable(logger, viewingSession, context))
                        {
                            return;
                        }

                        // When downloads are turned off in the application configuration, the
                        // answer is a bodiless 403 and the attempt is logged as a warning.
                        if(!appConfig.CanDownloadDocument) {
                            logger.Warn("An attempt was made to download the source document for viewing session ({0})", viewingSession.Id); 
                            context.Response.StatusCode = 403;
                            context.Response.Cache.SetCacheability(HttpCacheability.Public);
                            return;
                        }
                        string fileExtension;    
                        RestrictionProperties viewingSessionProperties = viewingSession.GetRestrictionProperties();
                        // A session whose restrictions disable download gets an embedded PDF
                        // resource instead of its own document, with the extension fixed to "pdf"
                        // whatever the source type. Null restrictions count as no restriction.
                        if (viewingSessionProperties != null && viewingSessionProperties.downloadDisabled)
                        {
                            Assembly thisAssembly = Assembly.GetExecutingAssembly();
                            fileExtension = "pdf";
                            returnStream = thisAssembly.GetManifestResourceStream("Service.Resources.PrizmDoc-Viewer-Unlicensed.pdf");
                        }
                        else 
                        {
                            var viewingSessionService = Kernel.Get<IViewingSessionService>();
                            returnStream = viewingSessionService.GetDocument(viewingSession);
                            fileExtension = viewingSession.GetSourceDocumentExtension();    
                        }

                        // creationTime is parsed with the invariant culture and treated as UTC, so
                        // it can be subtracted from UtcNow.
                        var endTime = DateTime.Parse(viewingSession.GetCreationProperties().creationTime,
                                                   CultureInfo.InvariantCulture,
                                                   DateTimeStyles.AssumeUniversal |
                                                   DateTimeStyles.AdjustToUniversal);

                        var timeSinceCreation = DateTime.UtcNow.Subtract(endTime);
                        // The cache lifetime is what remains of the session timeout. With a
                        // 1200-second timeout and a session created 300.7 seconds ago, the cast
                        // truncates to 300 and max-age becomes 900. Past the timeout, Math.Max
                        // holds it at 0.
                        var pageCacheLeftoverTimespan = Math.Max(0, appConfig.ViewingSessionTimeoutSeconds -
                                                        (int)timeSinceCreation.TotalSeconds);

                        // Example: a query value of "report" and extension "docx" give
                        // "report.docx"; with no query value the name is "SourceFile.docx".
                        var filename = "SourceFile";

                        if (!string.IsNullOrEmpty(contentDispositionFilename))
                        {
                            filename = contentDispositionFilename;
                        }

                        filename += "." + fileExtension;

                        context.Response.StatusCode = 200;
                        context.Response.Cache.SetCacheability(HttpCacheability.Public);
                        context.Response.Cache.SetMaxAge(new TimeSpan(0, 0, pageCacheLeftoverTimespan));
                        // The MIME type follows the extension chosen above, so the substituted
                        // resource is sent as PDF.
                        context.Response.ContentType = MimeTypeMappings.GetMimeType(fileExtension);
                        
                        context.Response.AddHeader("Content-Disposition", GetContentDisposition(filename));
                        // Buffering is turned off so the document is sent as it is copied rather
                        // than held in memory first.
                        context.Response.BufferOutput = false;

                        returnStream.CopyTo(context.Response.OutputStream);
                        statistics.LabelAsSuccessful();
                    }
                    catch (EndUserException e)
                    {
                        RespondWithEndUserException(logger, context, e, true);
                    }
                    finally
                    {
                        // Runs on success, on a handled EndUserException and on an escaping
                        // exception alike; returnStream stays null when the handler returned
                        // before a stream was obtained.
                        if (returnStream != null)
                        {
                            returnStream.Close();
                        }
                    }
                }
                else
                {
                    // Not caught in this method, so it leaves ProcessRequest after the timer is
                    // disposed.
                    throw new InvalidOperationException("Must use PUT or GET");
                }
            }
        }

        /// <summary>
        /// A session error is raised only when the base class allows it and the abort parameters do
        /// not carry the too-many-pages error code; that code alone is enough to suppress it here.
        /// </summary>
        public override bool ShouldThrowSessionError(DocumentAbortedNotificationParameters sessionAbortProperties)
        {
            if (!base.ShouldThrowSessionError(sessionAbortProperties))
            {
                return false;
            }
            
            return !sessionAbortProperties.IsErrorSet(TooManyPagesInSourceDocumentException.ErrorCode);
        }
    }
}
