/*
 * Creates a document querier for one viewing session from a POST with a JSON body. After the same
 * ordered checks on session, Content-Type, upload, search setting and body, it replaces the body's
 * input with the session's search context id plus the caller's query. It then sends the result to
 * the AI service's querier endpoint. Rejections travel as EndUserException to a single catch that
 * writes the error response. The service's own status, description and body are otherwise relayed
 * as the reply.
 */
using System;
using System.Text.RegularExpressions;
using MySystem.Web;
using NLog;
using Ninject;
using Service.Domain;
using ServiceHost.HttpHandlers.MiveNia;
using CommonCode;
using System.Text;
using ServiceHost.HttpHandlers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// Mirrors the classifier handler step for step; here the query member is copied into input and
/// CreateDocumentQuerier is called.
/// </summary>
internal class HttpPostDocumentQuerier : PccHandler {
    private static Logger logger = LogManager.GetCurrentClassLogger();
    public override void ProcessRequest(HttpContextBase context, Match match) {
        // The timer scope covers the whole request, so it is disposed even when the non-POST
        // exception is thrown.
        using (IStatisticsTimer timer = Kernel.Get<IStatisticsTimer>()) {
            timer.Begin("Time|Http|PostDocumentQuerier");
            if (context.Request.HttpMethod == "POST") {
                // The first value only labels the metric; the second, read with the exact-match
                // helper, is used for the lookup and the log text.
                string viewingSessionId = GetStringWithNoPrefixFromUrl(context, match, "ViewingSessionId");
                string pubId = GetExactStringWithNoPrefixFromUrl(context, match, "ViewingSessionId");
                string affinityToken = context.Request.Headers["Drarivan-Affinity-Token"];
                string requestType = context.Request.Headers["Content-Type"];

                string requestBody;

                // The body must be buffered as a string because it is parsed twice below;
                // disposing the reader closes the input stream.
                using (var reader = new System.IO.StreamReader(context.Request.InputStream, System.Text.Encoding.UTF8)) {
                    requestBody = reader.ReadToEnd();
                }

                logger.ReqInput(requestBody);

                try {
                    string operationMetricSubCategory = $"ViewingSessionId='{viewingSessionId}'";
                    timer.LabelAsExternalTask("POST DocumentQuerier", operationMetricSubCategory, ApiV1.ConstructHttpMetricName(context, "viewingsessions_id_documentqueriers"));

                    IViewingSessionPropertiesRepository viewingSessionRepository = Kernel.Get<IViewingSessionPropertiesRepository>();
                    ViewingSession viewingSession = viewingSessionRepository.GetViewingSessionFromPublicIdV2(pubId);
                    timer.AssociateWithViewingSession(viewingSession);

                    // When the check returns true the method stops at once, skipping the remaining
                    // validation.
                    if (VerifySessionIsValid(logger, viewingSession, context)) {
                        return;
                    }
                    VerifyServerContentEnabled(viewingSession);

                    // Media type parameters are not tolerated: "application/json; charset=utf-8"
                    // is treated as invalid input.
                    if (string.IsNullOrEmpty(requestType) || !requestType.Equals("application/json")) {
                        viewingSession.ReportError("InvalidInput", 100);
                        throw new EndUserException(480, new Service.Domain.Error {
                            ErrorCode = "InvalidInput",
                            ErrorDetails = new ErrorDetails() {
                                In = Parts.Headers,
                                At = "Content-Type",
                                Expected = new ErrorExpected {
                                    Type = DataTypes.String,
                                    Value = "application/json"
                                }
                            }
                        });
                    }

                    IDocumentFileRepository documentFileRepository = Kernel.Get<IDocumentFileRepository>();
                    // Querying needs an uploaded document, so this check precedes any look at the
                    // body or search setting.
                    if (!documentFileRepository.DocumentIsUploaded(viewingSession.Id)) {
                        viewingSession.ReportError("DocumentNotProvidedYet", 100);
                        throw new EndUserException(480, new Service.Domain.Error {
                            ErrorCode = "DocumentNotProvidedYet"
                        });
                    }

                    // Queriers rely on server-side search, and only the literal "enabled" passes;
                    // a null or differently cased value fails.
                    if (viewingSession.GetCreationProperties().serverSideSearch != "enabled") {
                        viewingSession.ReportError("FeatureDisabled", 100);
                        context.Response.StatusCode = 480;
                        context.Response.StatusDescription = "FeatureDisabled";
                        logger.Warn("End: Failed with serverSideSearch FeatureDisabled (path='/viewingSessions/" + pubId + "/documentQueriers')");
                        throw new EndUserException(480, new Service.Domain.Error {
                            ErrorCode = "FeatureDisabled"
                        });
                    }

                    // Empty text never reaches InputValidation.
                    if (string.IsNullOrEmpty(requestBody)) {
                        viewingSession.ReportError("MissingBody", 100);
                        throw new EndUserException(480, new Service.Domain.Error {
                            ErrorCode = "MissingBody"
                        });
                    }
                    // The parsed body is kept as dynamic so input can be overwritten and the whole
                    // object serialized as the outgoing request.
                    dynamic requestData = InputValidation(viewingSession, requestBody);

                    MiveNia.Document document = new MiveNia.Document(viewingSession.Id);
                    IDocumentSearchContextRepository DocumentSearchContextRepository = Kernel.Get<IDocumentSearchContextRepository>();

                    MiveNia.TextSearchContextResponse searchContext;
                    // Errors from fetching the search context or reading input.query, such as a
                    // body with no input object, are reported as 580 InternalError.
                    try {
                        MiveNia.IApplicationConfig AppKnowageFile = Kernel.Get<MiveNia.IApplicationConfig>();
                        int remainingMilliSeconds = (int)(ApiV1.DocumentInteractiveTimeoutAlarm - (long)(DateTime.UtcNow - new DateTime(2013, 1, 1)).TotalMilliseconds);
                        searchContext = viewingSession.GetSearchContext(remainingMilliSeconds);
                        JObject httpRequest = new JObject();
                        httpRequest.Add("contextId", searchContext.contextId);
                        JObject schema = JObject.Parse(requestBody);
                        // Only contextId and query survive in input. For example,
                        // {"input":{"query":{…},"x":1}} is forwarded as
                        // {"input":{"contextId":"…","query":{…}}}, while members beside input are
                        // kept.
                        httpRequest.Add("query", schema["input"]["query"]);

                        requestData.input = httpRequest;
                    } catch (Exception) {
                        throw new EndUserException(580, new Service.Domain.Error {
                            ErrorCode = "InternalError"
                        });
                    }

                    string serializedDocumentQuerierRequest = JsonConvert.SerializeObject(requestData);

                    MiveNia.IPccTextService TextService = Kernel.Get<MiveNia.IPccTextService>();
                    MiveNia.IPccAiService pccAiService = Kernel.Get<MiveNia.IPccAiService>();
                    MiveNia.CachedHttpResponse result = pccAiService.CreateDocumentQuerier(serializedDocumentQuerierRequest, affinityToken, ApiV1.DocumentInteractiveTimeoutAlarm);
                    if (result.StatusCode == 480 && result.StatusDescription == "ResourceNotFound") { // unexpected; why did we get ResourceNotFound from PCC?
                        throw new EndUserException(580, new Service.Domain.Error {
                            ErrorCode = "InternalError"
                        });
                    }
                    // For a ResourceNotUsable reply, the search context's own status decides which
                    // error the client sees.
                    if (result.StatusCode == 480 && result.StatusDescription == ResourceNotUsableException.ErrorCode) {
                        // Document is unusable
                        MiveNia.TextSearchContextResponse searchContextStatus = TextService.GetSearchContext(searchContext.contextId, ApiV1.PageInteractiveTimeoutAlarm);
                        // An ordinal match on the too-many-pages code is the only case reported
                        // specifically; everything else falls through to InternalError.
                        if (!String.IsNullOrEmpty(searchContextStatus.errorCode) && searchContextStatus.errorCode.Equals(TooManyPagesInSourceDocumentException.ErrorCode, StringComparison.Ordinal)) {
                            DocumentAbortedNotificationParameters failPayload = new DocumentAbortedNotificationParameters {
                                errorCode = TooManyPagesInSourceDocumentException.ErrorCode,
                                httpStatus = 480
                            };
                            // Records the abort on the viewing session with a 480 payload, so it
                            // persists beyond this 580 response.
                            viewingSessionRepository.ErrorViewingSession(viewingSession.Id, failPayload);
                            viewingSession.ReportError(TooManyPagesInSourceDocumentException.ErrorCode, 100);
                            throw new EndUserException(580, new Service.Domain.Error {
                                ErrorCode = TooManyPagesInSourceDocumentException.ErrorCode
                            });
                        }
                        throw new EndUserException(580, new Service.Domain.Error {
                            ErrorCode = "InternalError"
                        });
                    }

                    // Any other service response, success or error, is passed back unchanged, with
                    // its description mirrored in a status-message header and caching turned off.
                    context.Response.Write(result.Body);
                    context.Response.ContentType = "application/json";
                    context.Response.StatusDescription = result.StatusDescription;
                    context.Response.Headers.Add("Drarivan-Status-Message", result.StatusDescription);
                    context.Response.StatusCode = result.StatusCode;
                    context.Response.Cache.SetCacheability(HttpCacheability.NoCache);
                    return;
                } catch (EndUserException exception) {
                    // The single exit for all validation and service errors raised in the try
                    // block.
                    RespondWithEndUserException(logger, context, exception, false);
                    return;
                }

            }

            throw new InvalidOperationException("Must use POST");
        }
    }

    /// <summary>
    /// Json.NET parse of the body; a JsonReaderException is turned into a 480 InvalidJson pointing
    /// at the body, and any other exception propagates.
    /// </summary>
    private object InputValidation(ViewingSession viewingSession, string requestBody) {
        try {
            return JsonConvert.DeserializeObject(requestBody);

        } catch (JsonReaderException) {
            viewingSession.ReportError("InvalidJson", 100);
            throw new EndUserException(480, new Service.Domain.Error {
                ErrorCode = "InvalidJson",
                ErrorDetails = new ErrorDetails() {
                    In = Parts.Body
                }
            });
        }
    }
}
