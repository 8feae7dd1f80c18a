/*
 * Calls the text-service through the injected IServiceHttpRequest, looking up the service
 * registration by name on every call. Search contexts are created and read back as typed
 * responses, and any non-200 status throws. Search-task and PII-detector calls forward the
 * caller's JSON and affinity token. On a 200 they strip a field from the response body and return
 * the CachedHttpResponse. GetText fetches the cached text records for a page range and keeps the
 * response body out of the log.
 */
using NLog;
using Newtonsoft.Json;
using Service.Domain;
using System;
using Service.Infrastructure;
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;

namespace MiveNia
{
    /// <summary>
    /// Provides APIs to the text-service.
    /// </summary>
    class PccTextService : IPccTextService
    {
        #region fields

        /// <summary>
        /// Registration name used to find the text-service in ServiceConfigurationsCache.
        /// </summary>
        const string ServiceName = "text-service";

        readonly IApplicationConfig applicationConfig;
        IServiceHttpRequest serviceRequest;

        static Logger logger = LogManager.GetCurrentClassLogger();

        #endregion

        /// <summary>
        /// Constructor.
        /// </summary>
        public PccTextService(IApplicationConfig applicationConfig, IServiceHttpRequest serviceRequest)
        {
            this.applicationConfig = applicationConfig;
            this.serviceRequest = serviceRequest;
        }

        #region helper functions

        public TextSearchContextResponse CreateSearchContext(string workFileId, ViewingSessionProperties sessionProperties, long timeout)
        {
            // A countOfInitialPages of 0 is treated as unset and sent as null.
            int? countOfInitialPages = sessionProperties.countOfInitialPages == 0 ? (int?)null : sessionProperties.countOfInitialPages;
            var requestBody = JsonConvert.SerializeObject(new TextSearchContextRequest()
            {
                input = new TextSearchContextRequestInput()
                {
                    source = "workFile",
                    fileId = workFileId,
                    documentIdentifier = workFileId,
                    password = sessionProperties.password,
                    timeZone = sessionProperties.render.html5.timeZone,
                    countOfInitialPages = countOfInitialPages
                },
                minSecondsAvailable = sessionProperties.minSecondsAvailable
            });

            var registration = PccHandler.ServiceConfigurationsCache.GetServiceConfiguration(ServiceName);
            var httpResponse = serviceRequest.IssueRequest(registration, "POST", $"/v2/searchContexts", requestBody, timeout);
            // Any status other than 200 throws a generic Exception without the response body.
            if (httpResponse.StatusCode != 200)
            {
                throw new Exception("Failed to create search context.");
            }

            return JsonConvert.DeserializeObject<TextSearchContextResponse>(httpResponse.Body);
        }

        public CachedHttpResponse CreateSearchTask(string requestBody, string affinityToken, long timeout)
        {
            var registration = PccHandler.ServiceConfigurationsCache.GetServiceConfiguration(ServiceName);
            var httpResponse = serviceRequest.IssueRequest(registration, "POST", $"/v2/searchTasks", requestBody, timeout, affinityToken);
            if (httpResponse.StatusCode == 200)
            {
                // Removes a "contextId" property followed by a comma. {"contextId": "abc",
                // "status": "x"} becomes {"status": "x"}. If contextId is the last property, with
                // no trailing comma, it stays.
                var searchContextQuoteRegex = new Regex(@"""contextId""\s*:\s*""[^""]+""\s*,");
                httpResponse.Body = searchContextQuoteRegex.Replace(httpResponse.Body, string.Empty);
            }

            return httpResponse;
        }

        public CachedHttpResponse CreatePiiDetector(string requestBody, string affinityToken, long timeout)
        {
            var registration = PccHandler.ServiceConfigurationsCache.GetServiceConfiguration(ServiceName);
            var httpResponse = serviceRequest.IssueRequest(registration, "POST", $"/v2/piiDetectors", requestBody, timeout, affinityToken);
            if (httpResponse.StatusCode == 200)
            {
                // Drops the top-level "input" property and re-serializes the body as indented
                // JSON. Non-200 bodies are returned untouched, and a 200 body that is not a JSON
                // object makes JObject.Parse throw.
                JObject json = JObject.Parse(httpResponse.Body);
                json.Remove("input");
                httpResponse.Body = json.ToString(Formatting.Indented);
            }

            return httpResponse;
        }

        public string GetText(string contextId, string pageRange, long timeout)
        {
            var registration = PccHandler.ServiceConfigurationsCache.GetServiceConfiguration(ServiceName);

            // Getting the text requests can cause a lot of traffic and log spam.
            // Suppress the Response Body to minimize the log spam.
            var loggingOptions = new RequestLoggingOptions() { LogResponseBody = false };

            // No status check is made; the body is returned whatever the service answered.
            var httpResponse = serviceRequest.IssueRequest(registration, "GET", $"/v2/searchContexts/{contextId}/cachedRecords?pages={pageRange}", null, timeout, null, loggingOptions);
            return httpResponse.Body;
        }

        public TextSearchContextResponse GetSearchContext(string contextId, long timeout)
        {
            var registration = PccHandler.ServiceConfigurationsCache.GetServiceConfiguration(ServiceName);
            // Reads an existing context by id and throws on any status other than 200, like
            // CreateSearchContext.
            var httpResponse = serviceRequest.IssueRequest(registration, "GET", $"/v2/searchContexts/{contextId}", null, timeout);
            if (httpResponse.StatusCode != 200)
            {
                throw new Exception("Failed to get search context.");
            }

            return JsonConvert.DeserializeObject<TextSearchContextResponse>(httpResponse.Body);
        }

        #endregion
    }
}
