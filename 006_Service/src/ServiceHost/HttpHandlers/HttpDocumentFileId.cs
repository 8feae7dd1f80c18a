/*
 * Answers a GET with JSON holding the work file id of the session's uploaded document and the
 * session's affinity token. The session is looked up from the id in the URL and checked for
 * availability. It is refused with a 480 error when its restrictions disable download or no
 * document has been uploaded, and any EndUserException becomes the error response.
 */
using Newtonsoft.Json;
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
    class HttpDocumentFileId : PccHandler
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public override void ProcessRequest(HttpContextBase context, Match match)
        {
            using (var statistics = Kernel.Get<IStatisticsTimer>())
            {
                // Only GET is handled; other methods leave the using block without touching the
                // response.
                if (context.Request.HttpMethod == "GET")
                {
                    statistics.Begin("Time|Http|HttpDocumentFileId|Get", "Http|DocumentFileId|Get");
                    var publicViewingSessionId = GetStringFromUrl(context, match, "ViewingSessionId");
                    var viewingSessionId = GetExactStringFromUrl(context, match, "ViewingSessionId");
                    var inputString = string.Format("ViewingSessionId='{0}'", publicViewingSessionId);
                    statistics.LabelAsExternalTask("GET Document FileId", inputString,
                                                   ApiV1.ConstructHttpMetricName(context,
                                                                                 "viewingsession_id_fileid"));
                    try
                    {
                        IViewingSessionPropertiesRepository sessionPropertiesRepository =
                                Kernel.Get<IViewingSessionPropertiesRepository>();
                        var viewingSession = sessionPropertiesRepository.GetViewingSessionFromPublicId(viewingSessionId);
                        statistics.AssociateWithViewingSession(viewingSession);
                        // A true result means the check has ended the request, so the handler
                        // returns without writing.
                        if (VerifySessionIsAvailable(logger, viewingSession, context))
                        {
                            return;
                        }
                        RestrictionProperties restrictionProperties = viewingSession.GetRestrictionProperties();
                        // The restriction check comes before the upload check, so a restricted
                        // session reports LicenseCouldNotBeVerified even while it has no document.
                        // Null restrictions are treated as unrestricted.
                        if (restrictionProperties != null && restrictionProperties.downloadDisabled)
                        {
                            viewingSession.ReportError("LicenseCouldNotBeVerified", 100);
                            throw new EndUserException(480, new Error { ErrorCode = "LicenseCouldNotBeVerified" });
                        }
                        var documentFileRepository = Kernel.Get<IDocumentFileRepository>();
                        if (!documentFileRepository.DocumentIsUploaded(viewingSession.Id))
                        {
                            viewingSession.ReportError("DocumentNotProvidedYet", 100);
                            throw new EndUserException(480, new Error { ErrorCode = "DocumentNotProvidedYet" });
                        }

                        // The file id comes from the session's document, while the affinity token
                        // is read from the session's creation properties; both are serialized
                        // together as one WorkFileId object.
                        var fileId = documentFileRepository.GetDocumentFileId(viewingSession.GetDocument());
                        var returnString =
                                JsonConvert.SerializeObject(
                                    new WorkFileId
                                    {
                                        fileId = fileId,
                                        affinityToken = viewingSession.GetCreationProperties().affinityToken
                                    });

                        context.Response.Write(returnString);
                        context.Response.ContentType = "application/json;charset=utf-8";
                        context.Response.StatusCode = 200;
                        context.Response.Cache.SetCacheability(HttpCacheability.NoCache);
                        statistics.LabelAsSuccessful();
                    }
                    catch (EndUserException e)
                    {
                        // Any EndUserException from the lookup or the checks above ends here as an
                        // error response.
                        RespondWithEndUserException(logger, context, e, true);
                    }
                }
            }
        }
    }
}
