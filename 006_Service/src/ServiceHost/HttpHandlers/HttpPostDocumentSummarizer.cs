/*
 * Handles a POST that creates a document summarizer for a viewing session: it validates the
 * request, replaces its input with the session's text search context ID and relays the AI
 * service's reply. ProcessRequest runs a fixed chain of checks. Most of them report an error on
 * the session and throw EndUserException, which the single catch turns into the client response
 * through RespondWithEndUserException. Once the body parses, it is re-serialized and sent through
 * IPccAiService.CreateDocumentSummarizer. Two kinds of 480 reply are turned into 580 errors, and
 * any other reply's body, status and description pass straight through.
 */
using System;
using System.IO;
using System.Text;
using CommonCode;
using MySystem.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ninject;
using NLog;
using Service.Domain;
using ServiceHost;
using ServiceHost.HttpHandlers;
using ServiceHost.HttpHandlers.MiveNia;

class HttpPostDocumentSummarizer : PccHandler {
    public override void ProcessRequest(HttpContextBase context, System.Text.RegularExpressions.Match match) {
        // The using block disposes the timer on every exit, including the early return and any
        // exception that leaves the method.
        using (IStatisticsTimer stats = Kernel.Get<IStatisticsTimer>()) {
            stats.Begin ("Time|Http|PostDocumentSummarizer");
            // Detect if the method should be POST.
            if (context.Request.HttpMethod == "POST")
            {
                // Look up the Viewing Session ID from the request URI.
                string viewingSessionId = GetStringWithNoPrefixFromUrl(context, match, "ViewingSessionId");
                // Look up the raw Viewing Session ID from the request URI.
                string viewingSessionPublicId = GetExactStringWithNoPrefixFromUrl(context, match, "ViewingSessionId");
                // Get the Affinity Token from the request header.
                string affinityToken = context.Request.Headers["Drarivan-Affinity-Token"];
                // Get the Content Type from the request header.
                string contentType = context.Request.Headers["Content-Type"];
                // Get the message body from the request payload.
                string requestBody;
                // The stream is read to the end once, before any validation, so the body is logged
                // even for requests that are later rejected.
                using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) {
                    requestBody = reader.ReadToEnd();
                }
                logger.ReqInput(requestBody);

                // Only EndUserException is caught below; other exceptions from repositories or
                // services leave ProcessRequest.
                try {
                    var parameterString = string.Format("ViewingSessionId='{0}'", viewingSessionId);
                    stats.LabelAsExternalTask("POST DocumentSummarizer", parameterString, ApiV1.ConstructHttpMetricName(context, "viewingsessions_id_documentsummarizers"));

                    var viewingSessionPropertiesRepository = Kernel.Get<IViewingSessionPropertiesRepository>();
                    // The exact ID from the URL is used for the lookup and the warning log, while
                    // the prefix-stripped form above only labels the statistics.
                    Service.Domain.ViewingSession viewingSession = viewingSessionPropertiesRepository.GetViewingSessionFromPublicIdV2(viewingSessionPublicId);
                    stats.AssociateWithViewingSession(viewingSession);

                    // A true result ends the request here, before any of the checks below run.
                    if (VerifySessionIsValid(logger, viewingSession, context))
                    {
                        return;
                    }

                    VerifyServerContentEnabled(viewingSession);

                    // Verify required headers.
                    if (string.IsNullOrEmpty(contentType) || !contentType.Equals("application/json"))
                    {
                        // Content-Type must equal "application/json" exactly and case-sensitively,
                        // so a header of "application/json; charset=utf-8" is rejected here with
                        // InvalidInput.
                        viewingSession.ReportError("InvalidInput", 100);
                        var error = new Error
                        {
                            ErrorCode = "InvalidInput",
                            ErrorDetails = new ErrorDetails
                            {
                                In = Parts.Headers,
                                At = "Content-Type",
                                Expected = new ErrorExpected {
                                    Type = DataTypes.String,
                                    Value = "application/json"
                                }
                            }
                        };
                        throw new EndUserException(480, error);
                    }

                    // Verify the document has been uploaded.
                    if (!Kernel.Get<IDocumentFileRepository>().DocumentIsUploaded(viewingSession.Id))
                    {
                        viewingSession.ReportError("DocumentNotProvidedYet", 100);
                        throw new EndUserException(480, new Error {
                            ErrorCode = "DocumentNotProvidedYet"
                        });
                    }

                    // Verify server side search is enabled.
                    if (viewingSession.GetCreationProperties().serverSideSearch != "enabled")
                    {
                        // The response status and description are set before the throw; the 480
                        // FeatureDisabled EndUserException still goes to the catch below.
                        viewingSession.ReportError("FeatureDisabled", 100);
                        context.Response.StatusCode = 480;
                        context.Response.StatusDescription = "FeatureDisabled";
                        logger.Warn("End: Failed with serverSideSearch FeatureDisabled (path='/viewingSessions/" + viewingSessionPublicId + "/documentSummarizers')");
                        throw new EndUserException(480, new Error {
                            ErrorCode = "FeatureDisabled"
                        });
                    }
                    
                    // The empty-body check comes after the session and feature checks. A request
                    // with no body, sent to a session without server-side search, therefore
                    // reports FeatureDisabled, not MissingBody.
                    if (string.IsNullOrEmpty(requestBody)) {
                        viewingSession.ReportError("MissingBody", 100);
                        throw new EndUserException(480, new Error {
                            ErrorCode = "MissingBody"
                        });
                    }
                    
                    // Verify the input is valid JSON.
                    dynamic parsedRequestBody = InputValidation(viewingSession, requestBody);
                    var documentRepository = new MiveNia.Document(viewingSession.Id);
                    IDocumentSearchContextRepository searchContextRepository = Kernel.Get<IDocumentSearchContextRepository>();
                    MiveNia.TextSearchContextResponse textSearchContext;

                    // Any failure while getting the search context or replacing input becomes a
                    // 580 InternalError. This includes a body that parsed to a JSON array rather
                    // than an object, whose dynamic input assignment fails.
                    try {
                        var config = Kernel.Get<MiveNia.IApplicationConfig>();
                        int timeElapsed = (int)(ApiV1.DocumentInteractiveTimeoutAlarm - (long)(DateTime.UtcNow - new DateTime(2013, 1, 1)).TotalMilliseconds);
                        textSearchContext = viewingSession.GetSearchContext(timeElapsed);
                        
                        // Replace the input with the search context ID.
                        JObject versionedRequestBody = new JObject();
                        versionedRequestBody.Add("contextId", textSearchContext.contextId);
                        // The caller's input is discarded while other top-level fields stay;
                        // {"input":{"x":1},"minSecondsAvailable":30} becomes
                        // {"input":{"contextId":"<id>"},"minSecondsAvailable":30}.
                        parsedRequestBody.input = versionedRequestBody;
                    } catch (System.Exception) {
                        throw new EndUserException(580, new Error { 
                            ErrorCode = "InternalError"
                        });
                    }

                    // The body sent on is serialized from the parsed object, so the original
                    // request's whitespace and layout are not kept.
                    string updatedRequestBody = JsonConvert.SerializeObject(parsedRequestBody);
                    var pccTextService = Kernel.Get<MiveNia.IPccTextService>();
                    var pccAiService = Kernel.Get<MiveNia.IPccAiService>();
                    // The request's affinity token header is forwarded as received, and
                    // DocumentInteractiveTimeoutAlarm is used as the timeout.
                    MiveNia.CachedHttpResponse cachedResponse = pccAiService.CreateDocumentSummarizer(updatedRequestBody, affinityToken, ApiV1.DocumentInteractiveTimeoutAlarm);
                    
                    
                    // A ResourceNotFound reply from the AI service reaches the client as a 580
                    // InternalError rather than as the service's 480.
                    if (cachedResponse.StatusCode == 480 
                        && cachedResponse.StatusDescription == "ResourceNotFound") {
                        throw new EndUserException(580, new Error
                        {
                            ErrorCode = "InternalError"
                        });
                    }
                    
                    if (cachedResponse.StatusCode == 480 
                        && cachedResponse.StatusDescription == ResourceNotUsableException.ErrorCode) {
                        // For a resource that is not usable, the text service is asked about the
                        // same context, with the page timeout, to find the cause.
                        MiveNia.TextSearchContextResponse textSearchContextResponse = pccTextService.GetSearchContext(textSearchContext.contextId, ApiV1.PageInteractiveTimeoutAlarm);
                        if (!string.IsNullOrEmpty(textSearchContextResponse.errorCode) 
                            && textSearchContextResponse.errorCode.Equals(TooManyPagesInSourceDocumentException.ErrorCode)) {
                            // Only a too-many-pages cause marks the viewing session itself as
                            // errored and reports that code as a 580. Every other cause becomes a
                            // plain InternalError.
                            DocumentAbortedNotificationParameters documentAbortedNotificationParameters = new DocumentAbortedNotificationParameters
                            {
                                errorCode = TooManyPagesInSourceDocumentException.ErrorCode,
                                httpStatus = 480
                            };
                            viewingSessionPropertiesRepository.ErrorViewingSession(viewingSession.Id, documentAbortedNotificationParameters);
                            viewingSession.ReportError(TooManyPagesInSourceDocumentException.ErrorCode, 100);
                            throw new EndUserException(580, new Error
                            {
                                ErrorCode = TooManyPagesInSourceDocumentException.ErrorCode
                            });
                        }
                        else { 
                            throw new EndUserException(580, new Error
                            {
                                ErrorCode = "InternalError"
                            });
                        }
                    }
                    
                    // Write response.
                    context.Response.Write(cachedResponse.Body);
                    context.Response.ContentType = "application/json";
                    // Add headers.
                    context.Response.StatusDescription = cachedResponse.StatusDescription;
                    // The service's status description is used both as the HTTP status description
                    // and as the Drarivan-Status-Message header.
                    context.Response.Headers.Add("Drarivan-Status-Message", cachedResponse.StatusDescription);
                    context.Response.StatusCode = cachedResponse.StatusCode;
                    // No-cache stops this POST's result from being reused by HTTP caches.
                    context.Response.Cache.SetCacheability(HttpCacheability.NoCache);
    
                }
                catch (EndUserException ex)
                {
                    RespondWithEndUserException(logger, context, ex, false);
                }
            }
            else {
                // This throw is outside the try, so RespondWithEndUserException does not handle it
                // and it leaves ProcessRequest.
                throw new InvalidOperationException("Must use POST");
            }
        }
    }

    /// <summary>
    /// Returns the parsed body as a JSON token. Only JsonReaderException is mapped, to a 480
    /// InvalidJson error pointing at the body, so other deserialization errors propagate.
    /// </summary>
    private object InputValidation(Service.Domain.ViewingSession viewingSession, string requestBody) {
        
        try
        {
            return JsonConvert.DeserializeObject(requestBody);
        }
        catch(JsonReaderException)
        {
            viewingSession.ReportError("InvalidJson", 100);
            throw new EndUserException(480, 
                new Error
                {
                    ErrorCode = "InvalidJson",
                    ErrorDetails = new ErrorDetails
                    {
                        In = Parts.Body
                    }
                });
        }
    }

    /// <summary>
    /// One logger serves every request to this handler and is passed to the base-class helpers.
    /// </summary>
    private static Logger logger =  LogManager.GetCurrentClassLogger();
}
