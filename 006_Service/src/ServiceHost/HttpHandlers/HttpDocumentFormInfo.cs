/*
 * Answers a GET with the form information of a viewing session's uploaded document, as JSON
 * produced by the viewing workflow manager. The session is looked up by the id from the URL and
 * checked for availability. It is refused with 480 errors when form info is restricted or no
 * document has been uploaded. For every GET, the statistics id is refined afterwards with the
 * document's extension, or "unknown", whether the request succeeded, failed or returned early.
 */
using System;
using Ninject;
using Service.Domain;

using System.Text.RegularExpressions;
using CommonCode;
using MySystem.Web;
using MiveNia;
using ServiceHost.HttpHandlers.MiveNia;
using NLog;

namespace ServiceHost.HttpHandlers
{
    class HttpDocumentFormInfo : PccHandler
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public override void ProcessRequest(HttpContextBase context, Match match)
        {
            using (var statistics = Kernel.Get<IStatisticsTimer>())
            {
                // Timing starts before the method check, so a non-GET request is also timed before
                // it throws.
                statistics.Begin("Time|Http|HttpDocumentFormInfo|Get", "Http|HttpDocumentFormInfo|Get");
                // Declared outside the try so the finally block can read it; it stays null when
                // the lookup never ran or threw.
                ViewingSession viewingSession = null;
                if (context.Request.HttpMethod == "GET")
                {
                    try {
                        // The id is read with GetStringFromUrl, and the session is fetched by
                        // GetViewingSession rather than the public-id lookup the other handlers
                        // use.
                        var viewingSessionId = GetStringFromUrl(context, match, "ViewingSessionId");
                        var inputString = string.Format("ViewingSessionId='{0}'", viewingSessionId);
                        statistics.LabelAsExternalTask("GET FormInfo", inputString,
                                                       ApiV1.ConstructHttpMetricName(context,
                                                                                     "viewingsession_id_forminfo"));
                        try
                        {
                            IViewingSessionPropertiesRepository sessionPropertiesRepository =
                                    Kernel.Get<IViewingSessionPropertiesRepository>();
                            viewingSession = sessionPropertiesRepository.GetViewingSession(viewingSessionId);
                            statistics.AssociateWithViewingSession(viewingSession);
                            // A true result means the request was already ended; the finally block
                            // still refines the statistics id.
                            if (VerifySessionIsAvailable(logger, viewingSession, context))
                            {
                                logger.Info("ViewingSession not available");
                                return;
                            }
                            RestrictionProperties restrictionProperties = viewingSession.GetRestrictionProperties();
                            // Null restrictions mean no restriction; a set formInfoDisabled flag
                            // is answered as FeatureNotLicensed.
                            if (restrictionProperties != null && restrictionProperties.formInfoDisabled)
                            {
                                viewingSession.ReportError("FeatureNotLicensed", 100);
                                throw new EndUserException(480, new Error { ErrorCode = "FeatureNotLicensed" });
                            }

                            var documentFileRepository = Kernel.Get<IDocumentFileRepository>();
                            if (!documentFileRepository.DocumentIsUploaded(viewingSession.Id))
                            {
                                viewingSession.ReportError("DocumentNotProvidedYet", 100);
                                throw new EndUserException(480, new Error { ErrorCode = "DocumentNotProvidedYet" });
                            }

                            var viewingWorkflow = ViewingWorkflowManager;
                            var returnString = viewingWorkflow.GetDocumentFormInfo(viewingSession);
                            logger.Trace("GET FormInfo response: {0}", returnString);
                            context.Response.ContentType = "application/json;charset=utf-8";
                            context.Response.StatusCode = 200;
                            context.Response.Cache.SetCacheability(HttpCacheability.Public);
                            // The form info is cached publicly for 14 days, unlike the per-session
                            // lifetime used for document downloads.
                            context.Response.Cache.SetMaxAge(TimeSpan.FromDays(14));
                            context.Response.Write(returnString);
                            logger.Trace("GET FormInfo response: {0}", returnString);
                            statistics.LabelAsSuccessful();
                        }
                        catch (EndUserException e)
                        {
                            RespondWithEndUserException(logger, context, e, true);
                        }
                    }
                    finally {
                        // Example: a session whose source extension is known as "PDF" refines the
                        // id with "|pdf"; a null session or an unknown extension gives "|unknown".
                        if (viewingSession != null && viewingSession.SourceDocumentExtensionIsKnown()) {
                            statistics.RefineId("|" + viewingSession.GetSourceDocumentExtension().ToLowerInvariant());
                        }
                        else {
                            statistics.RefineId("|unknown");
                        }
                    }
                }
                else
                {
                    // Thrown outside the GET branch's try, so no statistics refinement happens for
                    // it.
                    throw new InvalidOperationException("Must use GET");
                }
            }
        }
    }
}
