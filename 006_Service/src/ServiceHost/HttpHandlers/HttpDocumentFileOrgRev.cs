/*
 * Uploads and serves one side of a document comparison, the side being fixed by the
 * ComparisonSourceDocumentType a subclass passes to the constructor. PUT checks the comparison
 * feature and refuses sessions that already hold a plain document or this side's document. It then
 * writes the body with a format check as a callback and, once the other side is present, starts
 * building the comparison result. GET runs the feature and plain-document checks, then streams the
 * stored side with a cache lifetime tied to the remaining session time. EndUserExceptions become
 * error responses through RespondWithEndUserException.
 */
using System;
using Ninject;
using Service.Domain;
using Service.Infrastructure;

using System.IO;
using System.Text.RegularExpressions;
using CommonCode;
using MySystem.Web;
using MiveNia;
using ServiceHost.HttpHandlers.MiveNia;
using NLog;

namespace ServiceHost.HttpHandlers
{
    abstract class HttpDocumentFileOrgRev : PccHandler
    {
        /// <summary>
        /// Which side this handler stores and serves; set once in the constructor and used in every
        /// repository call.
        /// </summary>
        private readonly ComparisonSourceDocumentType srcDocType;
        /// <summary>
        /// Text form of srcDocType, used to build metric names, labels and the default filename.
        /// For example, Original gives the timer id "Time|Http|DocumentFileOriginal|Put" and the
        /// metric suffix "viewingsession_id_sourcefile_original".
        /// </summary>
        private readonly string srcDocTypeStr;
        private readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        protected HttpDocumentFileOrgRev(ComparisonSourceDocumentType docType)
        {
            srcDocType = docType;
            srcDocTypeStr = docType.ToString();
        } 

        public override void ProcessRequest(HttpContextBase context, Match match)
        {
            using (var statistics = Kernel.Get<IStatisticsTimer>())
            {
                if (context.Request.HttpMethod == "PUT")
                {
                    statistics.Begin("Time|Http|DocumentFile" + srcDocTypeStr + "|Put", "Http|DocumentFile" + srcDocTypeStr + "|Put");
                    logger.ReqInput(context.Request.QueryString);
                    // The session id comes from the v2 URL pattern; the internal id derived from
                    // it only goes into the statistics label.
                    var publicViewingSessionId = GetExactViewingSessionIdFromV2Url(match);
                    var viewingSessionId = GetInternalViewingSessionId(publicViewingSessionId);
                    var inputString =
                        string.Format("ViewingSessionId='{0}', ContentLength: '{1} bytes'",
                            viewingSessionId, context.Request.ContentLength);
                    statistics.LabelAsExternalTask("PUT " + srcDocTypeStr + " Document File", inputString,
                        ApiV1.ConstructHttpMetricName(context,
                            "viewingsession_id_sourcefile_" + srcDocTypeStr.ToLowerInvariant()));

                    try
                    {
                        var sessionPropertiesRepository = Kernel.Get<IViewingSessionPropertiesRepository>();
                        // The lookup uses the public v2 id, not the internal id from above.
                        var viewingSession = sessionPropertiesRepository.GetViewingSessionFromPublicIdV2(publicViewingSessionId);
                        statistics.AssociateWithViewingSession(viewingSession);
                        Stream requestContent = context.Request.InputStream;

                        // A true result means the request has already been ended, so nothing is
                        // written.
                        if (VerifySessionIsValid(logger, viewingSession, context))
                        {
                            return;
                        }
                        var documentFileRepository = Kernel.Get<IDocumentFileRepository>();
                        // The order of the three checks decides which error the client sees:
                        // feature problems first, then a plain document already present
                        // (IncorrectUsage), then this side already present (CannotChangeDocument).
                        ValidateDocumentComparisonFeaturePrerequisites(viewingSession);
                        ValidateSourceDocumentIsNotUploaded(documentFileRepository, viewingSession);
                        ValidateComparisonSourceDocumentIsNotUploaded(documentFileRepository, viewingSession);

                        try
                        {
                            // The callback receives the detected extension of the uploaded
                            // document. When conversion cannot compare that type, it throws 480
                            // UnsupportedFormatForComparison naming the body as the faulty part.
                            documentFileRepository.WriteComparisonSourceDocument(
                                viewingSession,
                                requestContent,
                                srcDocType,
                                sourceDocumentFileExtension =>
                                {
                                    if (!Kernel.Get<IPccDocumentConversionService>().CanSupportDocumentTypeForComparison(sourceDocumentFileExtension)) {
                                        throw new EndUserException(480,new Error { ErrorCode = "UnsupportedFormatForComparison", ErrorDetails = new ErrorDetails { In = Parts.Body } });
                                    }
                                });
                        }
                        catch (EndUserException ex)
                        {
                           // The error is reported with the exception's original code, before any
                           // remapping below.
                           viewingSession.ReportError(ex.ErrorCode, 100);
                            // A 580 UnrecognizedFileFormat is replaced by 480
                            // UnsupportedFormatForComparison. Throwing the new exception here
                            // skips the session stop below, so the session stays open.
                            if (ex.HttpStatus == 580 && ex.ErrorCode == "UnrecognizedFileFormat") {
                                throw new EndUserException(480, new Error { ErrorCode = "UnsupportedFormatForComparison", ErrorDetails = new ErrorDetails { In = Parts.Body } });
                            }

                            // Only errors other than 480 stop the session; a 480 failure such as
                            // the callback's format refusal leaves it running. Either way the
                            // exception is rethrown to the outer catch.
                            if (ex.HttpStatus != 480)
                            {
                                var endProps = new DocumentAbortedNotificationParameters
                                {
                                    httpStatus = ex.HttpStatus,
                                    drarivanErrorNumber = ex.DrarivanErrorNumber,
                                    endUserMessage = ex.Message,
                                    serverLogMessage = srcDocTypeStr + " Document upload failed: " + ex
                                };
                                
                                sessionPropertiesRepository.StopViewingSession(viewingSession.Id, endProps);
                            }

                            throw;

                        }

                        // Original pairs with Revised, and Revised with Original.
                        var complementarySrcDocType =
                            srcDocType == ComparisonSourceDocumentType.Original
                                ? ComparisonSourceDocumentType.Revised
                                : ComparisonSourceDocumentType.Original;
                        // The comparison starts only when the other side is already stored, so
                        // whichever of the two uploads completes second triggers it; the first
                        // upload just returns 200.
                        if (documentFileRepository.ComparisonSourceDocumentIsUploaded(viewingSession.Id, complementarySrcDocType))
                        {
                            Kernel.Get<IViewingSessionService>().BeginMakingComparisonResultDocumentAvailable(viewingSession);
                        }

                        context.Response.StatusCode = 200;
                        context.Response.Cache.SetCacheability(HttpCacheability.NoCache);
                        statistics.LabelAsSuccessful();
                    }
                    catch (EndUserException e)
                    {
                        RespondWithEndUserException(logger, context, e, true);
                    }
                }
                     else if (context.Request.HttpMethod == "GET")
                {
                    statistics.Begin("Time|Http|DocumentFile" + srcDocTypeStr + "|Get", "Http|DocumentFile" + srcDocTypeStr + "|Get");
                    var publicViewingSessionId = GetExactViewingSessionIdFromV2Url(match);
                    var viewingSessionId = GetInternalViewingSessionId(publicViewingSessionId);
                    // The query key here is "contentDispositionFilename". As in the
                    // single-document handler, the quote trimming applies only to the logged
                    // string.
                    var contentDispositionFilename = context.Request.QueryString["contentDispositionFilename"];
                    var inputString = string.Format("ViewingSessionId='{0}', contentDispositionFilename='{1}'",
                            viewingSessionId,
                            string.IsNullOrEmpty(contentDispositionFilename)
                                ? ""
                                : contentDispositionFilename.Trim('"')
                        );
                    statistics.LabelAsExternalTask("GET " + srcDocTypeStr + " Document File", inputString,
                        ApiV1.ConstructHttpMetricName(context,
                            "viewingsession_id_sourcefile_" + srcDocTypeStr.ToLowerInvariant()));
                    Stream returnStream = null;
                    try
                    {
                        var appConfig = Kernel.Get<IApplicationConfig>();
                        var sessionPropertiesRepository = Kernel.Get<IViewingSessionPropertiesRepository>();
                        var viewingSession =
                                sessionPropertiesRepository.GetViewingSessionFromPublicIdV2(publicViewingSessionId);
                        statistics.AssociateWithViewingSession(viewingSession);

                        if (VerifySessionIsAvailable(logger, viewingSession, context))
                        {
                            return;
                        }
                        // GET also requires the comparison feature and refuses sessions holding a
                        // plain document, but it does not check that this side was uploaded; a
                        // fetch that times out is answered in the TimeoutException catch below.
                        ValidateDocumentComparisonFeaturePrerequisites(viewingSession);
                        var documentFileRepository = Kernel.Get<IDocumentFileRepository>();
                        ValidateSourceDocumentIsNotUploaded(documentFileRepository, viewingSession);

                        // When downloads are turned off in the configuration, the answer is a
                        // bodiless 403 and a logged warning.
                        if(!appConfig.CanDownloadDocument) {
                            logger.Warn("An attempt was made to download the source document for viewing session ({0})", viewingSession.Id); 
                            context.Response.StatusCode = 403;
                            context.Response.Cache.SetCacheability(HttpCacheability.Public);
                            return;
                        }
                        var viewingSessionService = Kernel.Get<IViewingSessionService>();
                        // The stream is obtained before the extension is read, and it is closed in
                        // the finally block whatever happens later.
                        returnStream = viewingSessionService.GetComparisonSourceDocument(viewingSession, srcDocType);
                        var endTime = DateTime.Parse(viewingSession.GetCreationProperties().creationTime,
                            System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.AssumeUniversal |
                            System.Globalization.DateTimeStyles.AdjustToUniversal);

                        var timeSinceCreation = DateTime.UtcNow.Subtract(endTime);
                        // The same rule as the single-document handler applies: max-age is the
                        // session timeout minus whole seconds since creation, floored at 0. For
                        // example, 1200 − 300 gives 900.
                        var pageCacheLeftoverTimespan = Math.Max(0, appConfig.ViewingSessionTimeoutSeconds -
                                                        (int)timeSinceCreation.TotalSeconds);
                        var fileExtension = documentFileRepository.ReadComparisonSourceFileExtension(
                            viewingSession.Id, srcDocType);
                        // Example: for Original with no query value and extension "pdf", the name
                        // is "OriginalSourceFile.pdf"; a query value of "a" gives "a.pdf".
                        var filename = srcDocTypeStr + "SourceFile";

                        if (!string.IsNullOrEmpty(contentDispositionFilename))
                        {
                            filename = contentDispositionFilename;
                        }

                        filename += "." + fileExtension;

                        context.Response.StatusCode = 200;
                        context.Response.Cache.SetCacheability(HttpCacheability.Public);
                        context.Response.Cache.SetMaxAge(new TimeSpan(0, 0, pageCacheLeftoverTimespan));
                        context.Response.ContentType = MimeTypeMappings.GetMimeType(fileExtension); 
                        context.Response.AddHeader("Content-Disposition", GetContentDisposition(filename));
                        
                        // Buffering is off so the document streams to the client as it is copied.
                        context.Response.BufferOutput = false;

                        returnStream.CopyTo(context.Response.OutputStream);
                        statistics.LabelAsSuccessful();
                    }
                    catch (TimeoutException e)
                    {
                        // A TimeoutException while getting or copying the document is answered as
                        // 480 DocumentNotProvidedYet instead of escaping the handler.
                        logger.Warn(e,"Get comparison source document timeout");
                        EndUserException endUserException = new EndUserException(480,
                            new Error {ErrorCode = "DocumentNotProvidedYet"});
                        RespondWithEndUserException(logger, context, endUserException, true);
                    }
                    catch (EndUserException e)
                    {
                        RespondWithEndUserException(logger, context, e, true);
                    }
                    finally
                    {
                        if (returnStream != null)
                        {
                            returnStream.Close();
                        }
                    }
                }
                else
                {
                    // Thrown out of ProcessRequest; the timer is still disposed by the using
                    // block.
                    throw new InvalidOperationException("Must use PUT or GET");
                }
            }
        }

        /// <summary>
        /// The same narrowing as the single-document handler: the base rule must hold and the abort
        /// parameters must not carry the too-many-pages code.
        /// </summary>
        public override bool ShouldThrowSessionError(DocumentAbortedNotificationParameters sessionAbortProperties)
        {
            if (!base.ShouldThrowSessionError(sessionAbortProperties))
            {
                return false;
            }
            
            return !sessionAbortProperties.IsErrorSet(TooManyPagesInSourceDocumentException.ErrorCode);
        }

        /// <summary>
        /// The two comparison prerequisites are checked in turn: the MsOffice conversion feature
        /// must be licensed, and the active Office renderer must be "msoffice", compared without
        /// regard to case. The error reported on the session differs from the code sent to the
        /// client; for example, MsOfficeRendererIsNotEnabled is reported while the client receives
        /// FeatureDisabled.
        /// </summary>
        private void ValidateDocumentComparisonFeaturePrerequisites(ViewingSession viewingSession)
        {
            var licenseService = Kernel.Get<ILicenseService>();
            if (!licenseService.IsFeatureLicensed(LicenseFeature.MsOfficeConversion)) {
                viewingSession.ReportError("MsOfficeRendererIsNotLicensed", 100);
                throw new EndUserException(480, new Error { ErrorCode = "FeatureNotLicensed" });
            }

            var conversionServiceInfo = Kernel.Get<IOfficeConversionServiceInfo>();
            if (!string.Equals(conversionServiceInfo.GetActiveRenderer(), "msoffice", StringComparison.OrdinalIgnoreCase)) {
                viewingSession.ReportError("MsOfficeRendererIsNotEnabled", 100);
                throw new EndUserException(480, new Error { ErrorCode = "FeatureDisabled" });
            }
        }

        /// <summary>
        /// Each side can be uploaded only once per session; a second PUT for the same side is
        /// refused with 480 CannotChangeDocument.
        /// </summary>
        private void ValidateComparisonSourceDocumentIsNotUploaded(IDocumentFileRepository documentFileRepository, ViewingSession viewingSession)
        {
            if (documentFileRepository.ComparisonSourceDocumentIsUploaded(viewingSession.Id, srcDocType))
            {
                viewingSession.ReportError("CannotChangeDocument", 100);
                throw new EndUserException(480, new Error { ErrorCode = "CannotChangeDocument" });
            }
        }

        /// <summary>
        /// A session that already holds a plain source document cannot take part in a comparison,
        /// so both branches refuse it with 480 IncorrectUsage. This mirrors the plain upload's
        /// refusal of sessions that hold comparison documents.
        /// </summary>
        private void ValidateSourceDocumentIsNotUploaded(IDocumentFileRepository documentFileRepository, ViewingSession viewingSession)
        {
            if (documentFileRepository.DocumentIsUploaded(viewingSession.Id))
            {
                viewingSession.ReportError("IncorrectUsage", 100);
                throw new EndUserException(480, new Error { ErrorCode = "IncorrectUsage" });
            }
        }
    }
}
