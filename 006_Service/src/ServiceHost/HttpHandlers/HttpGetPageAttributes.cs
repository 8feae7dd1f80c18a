using System;
using System.Globalization;
using MySystem.Web;
using Newtonsoft.Json;
using NLog;
using MiveNia;
using ServiceHost.HttpHandlers.MiveNia;
using CommonCode;
using System.Text.RegularExpressions;
using Service.Domain;
using Service.Infrastructure;

namespace ServiceHost.HttpHandlers
{
    /// <summary>
    /// Returns JSON attributes for one page. The requested content type must be an SVG variant or
    /// png.
    /// </summary>
    class HttpGetPageAttributes : PccHandler
    {
        static Logger logger = LogManager.GetCurrentClassLogger();

        public override void ProcessRequest(HttpContextBase context, Match match)
        {

            using (IStatisticsTimer statTimer = Kernel.Get<IStatisticsTimer>())
            {
                statTimer.Begin("Time|Http|Html5|PageAttributes", "Http|Html5|PageAttributes");

                ViewingSession viewingSession = null; // will be associated below
                try
                {

                    logger.ReqInput(context.Request.QueryString);

                    string internalDocumentId = GetStringFromUrl(context, match, "DocumentID");
                    // The exact id is used for the lookup; internalDocumentId only feeds the log
                    // description.
                    string externalViewingSessionId = GetExactStringFromUrl(context, match, "DocumentID"); // DocumentID naming was wrong in this route; represents ViewingSessionId

                    int pageNumber;
                    // A non-numeric page number becomes 0.
                    if (!int.TryParse(match.Groups["PageNumber"].Value, NumberStyles.Integer,
                                      CultureInfo.InvariantCulture,
                                      out pageNumber))
                    {
                        pageNumber = 0;
                    }

                    string descr = string.Format("DocumentID='{0}', PageNumber={1}",
                                                 internalDocumentId, pageNumber);

                    statTimer.LabelAsExternalTask("GET Page Attributes", descr,
                        ApiV1.ConstructHttpMetricName(context, "page_id_pageid_attributes") );

                    try
                    {
                        viewingSession = Kernel.Get<IViewingSessionPropertiesRepository>().GetViewingSessionFromPublicId(externalViewingSessionId);
                        // Called for its side effect before PreferredSvgType is read.
                        viewingSession.GetCreationProperties(); // initialize if needed

                        logger.Info("PreferredSvgTypeL: {0}", viewingSession.PreferredSvgType);
                        string contentType = context.Request.QueryString["ContentType"];
                        if (string.IsNullOrEmpty(contentType)) {
                            // Only an explicit value is lowercased; the session preference is used
                            // as stored, and "svg" applies when no preference is set.
                            contentType = String.IsNullOrEmpty(viewingSession.PreferredSvgType) ? "svg" : viewingSession.PreferredSvgType;
                        } else {
                            contentType = contentType.ToLowerInvariant();
                        }
                        // For example, "PNG" passes after lowering, while "jpeg" is rejected.
                        if (!ContentType.IsSvg(contentType) && contentType != "png" ) {
                            // The error is reported before the session is associated with the
                            // timer or validated.
                            viewingSession.ReportError("InvalidContentType", 100);
                            throw new ArgumentException("Invalid value", "ContentType");
                        }
                        
                        statTimer.AssociateWithViewingSession(viewingSession);

                        if (VerifySessionIsValid(logger, viewingSession, context))
                        {
                            return; // session is invalid and response has already been setup
                        }

                        // GI uses /pages/<pageId>/attributes to obtain properties about each page
                        // Note that while we can use the preflighted properties that may slightly differ from the original source document, 
                        // we will not be able to serve back any serverside markup, or additional attributes not computable by preflight (ex: SVG filesize)
                        VerifyServerContentEnabled(viewingSession);

                        string output = ViewingWorkflowManager.GetPageAttributes(viewingSession, pageNumber, contentType);

                        // bool.ToString gives "True"/"False", so this is lowered to
                        // "true"/"false".
                        context.Response.Headers.Add("Drarivan-Data-Encrypted", viewingSession.EncryptPageContent.ToString().ToLower());
                        context.Response.ContentType = "application/json;charset=utf-8";
                        context.Response.Cache.SetCacheability(HttpCacheability.Public);
                        context.Response.Cache.SetMaxAge(TimeSpan.FromDays(14));
                        context.Response.Write(output);

                        statTimer.LabelAsSuccessful();

                    }
                    catch (EndUserException eex)
                    {
                        RespondWithEndUserException(logger, context, eex, true);
                    }
                }
                finally
                {

                    // This runs on every exit, including the content-type rejection, so each
                    // request gets an id suffix.
                    if (viewingSession != null && viewingSession.SourceDocumentExtensionIsKnown() )
                    {
                        // statTimer defaults to using path with IDs; typical default for ViewingSessionId operations
                        // This statistics timer usage causes us to append the file extension (if we can get it) to our statistics tracking
                        statTimer.RefineId("|" + viewingSession.GetSourceDocumentExtension().ToLowerInvariant() );
                    }
                    else // viewingSession is unassigned
                    { 
                        // Also reached when the session exists but its source extension is not
                        // known.
                        statTimer.RefineId("|unknown");
                    } 
                }
            }
        }
    }
}
