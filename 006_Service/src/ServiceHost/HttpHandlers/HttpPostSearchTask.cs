/*
 * Handles POST requests that start a server-side text search for a viewing session and relays the
 * text service's reply to the client. The whole body is read first. The session is then resolved
 * from the URL, and the code checks, in order, the Content-Type header, that a document is
 * uploaded, that serverSideSearch was enabled at creation, and that the body is non-empty JSON
 * with an object-valued input property. It then gets a search context from the session, writes
 * that context id into the request and forwards the JSON to the text service. Each failed check
 * reports an error to the session and throws an EndUserException, which the outer catch turns into
 * the response.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using MySystem.Web;
using Service.Domain;
using NLog;
using Ninject.Parameters;
using MiveNia;
using Newtonsoft.Json;
using ServiceHost.HttpHandlers.MiveNia;
using System.IO;
using System.Text;
using CommonCode;
using Newtonsoft.Json.Linq;

 
class HttpPostSearchTask : PccHandler
{
    private static Logger logger = LogManager.GetCurrentClassLogger();


    public override void ProcessRequest(HttpContextBase context, Match match)
    {
        using (var timer = Kernel.Get<IStatisticsTimer>())
        {
            timer.Begin("Time|Http|PostSearchTask");
            // The method check sits outside the try, so this InvalidOperationException is not
            // handled by RespondWithEndUserException.
            if (context.Request.HttpMethod != "POST")
            {
                throw new InvalidOperationException("Must use POST");
            }
            // Two forms of the id come from the URL: the plain one only labels the timer metric,
            // while the exact one is used for the session lookup and in the warning log.
            string viewingSessionId = GetStringWithNoPrefixFromUrl(context, match, "ViewingSessionId");
            string exactViewingSessionId = GetExactStringWithNoPrefixFromUrl(context, match, "ViewingSessionId");
            string affinityToken = context.Request.Headers["Drarivan-Affinity-Token"];
            string contentType = context.Request.Headers ["Content-Type"];
            string requetsBody;
            // The body is read to the end as UTF-8 before any validation so that it can be logged;
            // an empty body still reaches the MissingBody check below.
            using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            {
                requetsBody = (reader.ReadToEnd());
            }
            logger.ReqInput(requetsBody);
            try
            {
                string urlPath = String.Format("ViewingSessionId='{0}'", viewingSessionId);

                timer.LabelAsExternalTask("POST SearchTask", urlPath, ApiV1.ConstructHttpMetricName(context, "viewingsessions_id_searchtasks"));
                var viewingSessionRepo = Kernel.Get<IViewingSessionPropertiesRepository>();
                ViewingSession viewingSession = viewingSessionRepo.GetViewingSessionFromPublicIdV2(exactViewingSessionId);

                timer.AssociateWithViewingSession(viewingSession);
                // A true result ends the request here, and nothing further is written by this
                // method.
                if (VerifySessionIsValid(logger, viewingSession, context))
                {
                    return;
                }

                VerifyServerContentEnabled( viewingSession );

                // The comparison is exact and case-sensitive, so a header such as
                // application/json; charset=utf-8 is rejected as InvalidInput.
                if ( string.IsNullOrEmpty(contentType) || !contentType.Equals("application/json") )
                {                
                    viewingSession.ReportError("InvalidInput", 100);                    
                    throw new EndUserException(480, new Service.Domain.Error() {
                        ErrorCode = "InvalidInput",
                        ErrorDetails = new ErrorDetails { In = Parts.Headers, At = "Content-Type", Expected = new ErrorExpected { Type = DataTypes.String, Value = "application/json" } }
                    });
                }              

                if (!Kernel.Get<IDocumentFileRepository>().DocumentIsUploaded(viewingSession.Id))
                {
                    viewingSession.ReportError("DocumentNotProvidedYet", 100);
                    throw new EndUserException(480, new Service.Domain.Error() { ErrorCode = "DocumentNotProvidedYet" });
                }

                // serverSideSearch must be exactly the string "enabled" in the session's creation
                // properties; any other value, including null, is rejected.
                if (viewingSession.GetCreationProperties().serverSideSearch != "enabled")
                {
                    viewingSession.ReportError("FeatureDisabled", 100);
                    // The status fields are set on the response before throwing, and the thrown
                    // EndUserException carries the same 480 status.
                    context.Response.StatusCode = 480;
                    context.Response.StatusDescription = "FeatureDisabled";
                    logger.Warn("End: Failed with serverSideSearch FeatureDisabled (path='/viewingSessions/" + exactViewingSessionId + "/searchTasks')" );
                    throw new EndUserException(480, new Service.Domain.Error() { ErrorCode ="FeatureDisabled" });
                }                

                if (String.IsNullOrEmpty(requetsBody))
                {
                    viewingSession.ReportError("MissingBody", 100);                

                    throw new EndUserException(480, new Service.Domain.Error() { ErrorCode = "MissingBody" });
                }

                // After this call input.input is known to be a JSON object, which the contextId
                // assignment below relies on.
                dynamic input = InputValidation(viewingSession, requetsBody);

                var document = new MiveNia.Document(viewingSession.Id);

                var documentSearchContextRepo = Kernel.Get<IDocumentSearchContextRepository>();
                try
                {
                    IApplicationConfig applicationConfig = Kernel.Get<IApplicationConfig>();
                    // The code treats DocumentInteractiveTimeoutAlarm as milliseconds counted from
                    // the fixed epoch in this expression, so subtracting the current time on that
                    // scale leaves the time remaining; an alarm 5000 ms past now gives 5000.
                    int remainingRequestTimeInMs = (int)((ApiV1.DocumentInteractiveTimeoutAlarm - (long)(DateTime.UtcNow - new DateTime(2013, 1, 1)).TotalMilliseconds));
                    TextSearchContextResponse searchContextResponse = viewingSession.GetSearchContext(remainingRequestTimeInMs);

                    // The context id obtained by the server replaces any contextId the client sent
                    // inside input.
                    input.input.contextId = searchContextResponse.contextId;
                }
                catch (Exception exception)
                {
                    // Must not expose inner exception
                    throw new EndUserException(580, new Service.Domain.Error() { ErrorCode = "InternalError" });
                }

                var inputString = JsonConvert.SerializeObject(input);
                IPccTextService pccTextService = Kernel.Get<IPccTextService>();
                var imageResponse = pccTextService.CreateSearchTask(inputString, affinityToken, ApiV1.DocumentInteractiveTimeoutAlarm);

                // A 480 ResourceNotFound from the text service is not passed on to the client; it
                // is reported as a 580 InternalError.
                if (imageResponse.StatusCode == 480 && imageResponse.StatusDescription == "ResourceNotFound")
                {
                    throw new EndUserException(580, new Service.Domain.Error() { ErrorCode = "InternalError" });
                }

                // On ResourceNotUsable the search context is fetched again to learn why. Only a
                // too-many-pages error code gets its own response, and every other cause becomes
                // InternalError.
                if (imageResponse.StatusCode == 480 && imageResponse.StatusDescription == ResourceNotUsableException.ErrorCode)
                {
                    TextSearchContextResponse result = pccTextService.GetSearchContext((string)input.input.contextId, ApiV1.PageInteractiveTimeoutAlarm);

                    if (!string.IsNullOrEmpty(result.errorCode) && result.errorCode.Equals(TooManyPagesInSourceDocumentException.ErrorCode, StringComparison.Ordinal))
                    {
                        var parameters = new DocumentAbortedNotificationParameters
                        {
                            errorCode = TooManyPagesInSourceDocumentException.ErrorCode,
                            httpStatus = 480
                        };

                        // The session is moved to an error state with a 480 abort status before
                        // the request itself fails with 580.
                        viewingSessionRepo.ErrorViewingSession(viewingSession.Id, parameters);

                        viewingSession.ReportError(TooManyPagesInSourceDocumentException.ErrorCode, 100);

                        throw new EndUserException(580, new Service.Domain.Error() { ErrorCode = TooManyPagesInSourceDocumentException.ErrorCode });
                    }

                    throw new EndUserException(580, new Service.Domain.Error() { ErrorCode = "InternalError" });
                }

                // On success the text service's body, status description and status code are
                // copied through unchanged, and the description is also sent as the
                // Drarivan-Status-Message header.
                context.Response.Write(imageResponse.Body);
                context.Response.ContentType = "application/json";
                context.Response.StatusDescription = imageResponse.StatusDescription;
                context.Response.Headers.Add("Drarivan-Status-Message", imageResponse.StatusDescription);
                context.Response.StatusCode = imageResponse.StatusCode;
                context.Response.Cache.SetCacheability(HttpCacheability.NoCache);
            }
            catch (EndUserException ex)
            {
                // We do not want to start the viewing session timers here, but we do want the log for this request to
                // make it clear why no viewing session timer results were logged.
                RespondWithEndUserException(logger, context, ex, false);
            }
        }
    }

    /// <summary>
    /// Parses the body into a dynamic JSON token and requires a top-level input property that is a
    /// JSON object. Malformed JSON gives InvalidJson, a missing property gives MissingInput, and a
    /// non-object value such as {"input": 5} gives InvalidInput. Each error is first reported to
    /// the session with the value 100.
    /// </summary>
    private dynamic InputValidation( ViewingSession viewingSession, string requestBody)
    {
        dynamic input;

        try
        {
            input = JsonConvert.DeserializeObject(requestBody);
        }
        catch (JsonReaderException)
        {
            viewingSession.ReportError("InvalidJson", 100);
            throw new EndUserException(480, new Service.Domain.Error() {
                ErrorCode = "InvalidJson",
                ErrorDetails = new ErrorDetails {  In = Parts.Body }
            });
        }

        if (((IDictionary<String, JToken>)input).ContainsKey("input"))
        {                
            if (input.input.GetType() != typeof(JObject) )
            {
                viewingSession.ReportError("InvalidInput", 100);
                throw new EndUserException(480, new Service.Domain.Error() { ErrorCode = "InvalidInput", ErrorDetails = new ErrorDetails { In = Parts.Body, At = "input", Expected = new ErrorExpected { Type = DataTypes.Object } } });
            }
        }
        else
        {
            viewingSession.ReportError("MissingInput", 100);
            throw new EndUserException(480, new Service.Domain.Error() { ErrorCode = "MissingInput", ErrorDetails = new ErrorDetails { In = Parts.Body, At = "input", Expected = new ErrorExpected { Type = DataTypes.Object } } });
        }

        return input;
    }
}
