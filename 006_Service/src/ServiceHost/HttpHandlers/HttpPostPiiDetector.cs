/*
 * Handles the POST that starts PII detection for a viewing session. It checks the HTTP method, the
 * session state, that the document has been uploaded and that server-side search is enabled. It
 * then sends the client's JSON body to the text service with the session's search context id
 * filled in, and relays that service's reply. End-user errors become error replies through
 * RespondWithEndUserException; any other exception leaves the method.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using MySystem.Web;
using Service.Domain;
using NLog;
using MiveNia;
using Newtonsoft.Json;
using ServiceHost.HttpHandlers.MiveNia;
using CommonCode;

/// <summary>
/// POST /viewingSessions/{id}/piiDetectors: starts a PII detection over the session's search context in text-service.
/// </summary>
class HttpPostPiiDetector : PccHandler
{
    private static Logger logger = LogManager.GetCurrentClassLogger();

    public override void ProcessRequest(HttpContextBase context, Match match)
    {
        using (var timer = Kernel.Get<IStatisticsTimer>())
        {
            timer.Begin("Time|Http|PostPiiDetector");
            // This check runs before the try block, so a wrong verb is not turned into an end-user
            // reply.
            if (context.Request.HttpMethod != "POST")
            {
                throw new InvalidOperationException("Must use POST");
            }
            // The internal id (decrypted, or the raw id if it does not decrypt) only labels the
            // timer. The session itself is looked up by the exact URL-decoded id.
            string viewingSessionId = GetStringWithNoPrefixFromUrl(context, match, "ViewingSessionId");
            string exactViewingSessionId = GetExactStringWithNoPrefixFromUrl(context, match, "ViewingSessionId");
            string affinityToken = context.Request.Headers["Drarivan-Affinity-Token"];
            string requestBody;
            // The body is read in full up front. It is logged at once but deserialized only after
            // the session checks pass.
            using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            {
                requestBody = reader.ReadToEnd();
            }
            logger.ReqInput(requestBody);
            try
            {
                timer.LabelAsExternalTask("POST PiiDetector", String.Format("ViewingSessionId='{0}'", viewingSessionId), ApiV1.ConstructHttpMetricName(context, "viewingsessions_id_piidetectors"));
                var viewingSessionRepo = Kernel.Get<IViewingSessionPropertiesRepository>();
                ViewingSession viewingSession = viewingSessionRepo.GetViewingSessionFromPublicIdV2(exactViewingSessionId);

                timer.AssociateWithViewingSession(viewingSession);
                // True means the stopped or errored reply has already been written, so nothing
                // more may be added to the response.
                if (VerifySessionIsValid(logger, viewingSession, context))
                {
                    return;
                }

                VerifyServerContentEnabled(viewingSession);

                if (!Kernel.Get<IDocumentFileRepository>().DocumentIsUploaded(viewingSession.Id))
                {
                    viewingSession.ReportError("DocumentNotProvidedYet", 100);
                    throw new EndUserException(480, new Service.Domain.Error() { ErrorCode = "DocumentNotProvidedYet" });
                }

                // Only the exact string "enabled" passes; null, any other value or a different
                // case is rejected with FeatureDisabled.
                if (viewingSession.GetCreationProperties().serverSideSearch != "enabled")
                {
                    viewingSession.ReportError("FeatureDisabled", 100);
                    logger.Warn("End: Failed with serverSideSearch FeatureDisabled (path='/viewingSessions/" + exactViewingSessionId + "/piiDetectors')");
                    throw new EndUserException(480, new Service.Domain.Error() { ErrorCode = "FeatureDisabled" });
                }

                PiiDetectorRequest request;
                try
                {
                    // An empty body yields a default request instead of an InvalidJson error.
                    request = String.IsNullOrEmpty(requestBody) ? new PiiDetectorRequest() : JsonConvert.DeserializeObject<PiiDetectorRequest>(requestBody);
                }
                catch (JsonException)
                {
                    viewingSession.ReportError("InvalidJson", 100);
                    throw new EndUserException(480, new Service.Domain.Error() { ErrorCode = "InvalidJson", ErrorDetails = new ErrorDetails { In = Parts.Body } });
                }

                try
                {
                    // The alarm is in milliseconds since the same fixed epoch, so this is the time
                    // left. An alarm 8000 ms after now gives 8000, and an alarm already past gives
                    // a negative value.
                    int remainingRequestTimeInMs = (int)((ApiV1.DocumentInteractiveTimeoutAlarm - (long)(DateTime.UtcNow - new DateTime(2013, 1, 1)).TotalMilliseconds));
                    // Any input the client sent is replaced, so detection always runs over this
                    // session's own search context.
                    request.input = new PiiDetectorRequestInput { contextId = viewingSession.GetSearchContext(remainingRequestTimeInMs).contextId };
                }
                catch (Exception)
                {
                    // Must not expose inner exception
                    throw new EndUserException(580, new Service.Domain.Error() { ErrorCode = "InternalError" });
                }

                IPccTextService pccTextService = Kernel.Get<IPccTextService>();
                var response = pccTextService.CreatePiiDetector(JsonConvert.SerializeObject(request), affinityToken, ApiV1.DocumentInteractiveTimeoutAlarm);

                // A 480 saying the text service's own resource is missing or unusable is not the
                // client's fault, so it is reported as a 580 internal error.
                if (response.StatusCode == 480 && (response.StatusDescription == "ResourceNotFound" || response.StatusDescription == ResourceNotUsableException.ErrorCode))
                {
                    throw new EndUserException(580, new Service.Domain.Error() { ErrorCode = "InternalError" });
                }

                context.Response.Write(response.Body);
                context.Response.ContentType = "application/json";
                context.Response.StatusDescription = response.StatusDescription;
                context.Response.Headers.Add("Drarivan-Status-Message", response.StatusDescription);
                context.Response.StatusCode = response.StatusCode;
                context.Response.Cache.SetCacheability(HttpCacheability.NoCache);
            }
            catch (EndUserException ex)
            {
                RespondWithEndUserException(logger, context, ex, false);
            }
        }
    }
}
