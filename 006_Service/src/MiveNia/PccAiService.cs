/*
 * Forwards four document AI operations to the service registered as "ai-service" and trims each
 * reply before the handlers relay it. Every method looks up the service configuration in the
 * shared PccHandler.ServiceConfigurationsCache on each call. It then POSTs the caller's ready-made
 * JSON body to a fixed /v2 path through the injected IServiceHttpRequest, passing the affinity
 * token and timeout through unchanged. Only a 200 reply is edited: summarizer and tagger results
 * lose their whole input object, while classifier and querier results keep input but lose
 * input.contextId. A reply with any other status comes back with its body untouched.
 */
using System.Collections.Generic;
using Service.Domain;
using NLog;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace MiveNia
{
    class PccAiService : IPccAiService {
        private const string ServiceName = "ai-service";
        private readonly IApplicationConfig applicationConfig;
        /// <summary>
        /// Transport for all four calls; each method sends its request through it, with null for
        /// the last IssueRequest argument.
        /// </summary>
        private IServiceHttpRequest serviceRequest;
        private static Logger logger = LogManager.GetCurrentClassLogger();


        public PccAiService(IApplicationConfig applicationConfig, IServiceHttpRequest serviceRequest) {
            this.applicationConfig = applicationConfig;
            this.serviceRequest = serviceRequest;
        }
        /// <summary>
        /// Differs from CreateDocumentTagger only in its path. A 200 body such as
        /// {"processId":"p1","input":{"contextId":"c"},"state":"processing"} comes back as the same
        /// object without the input key.
        /// </summary>
        public CachedHttpResponse CreateDocumentSummarizer(string requestBody, string affinityToken, long timeout)
        {
            Service.Domain.ServiceRegistrationConfiguration serviceRegistrationConfiguration 
                            = PccHandler.ServiceConfigurationsCache.GetServiceConfiguration(ServiceName);
            
            CachedHttpResponse cachedResponse = this.serviceRequest.IssueRequest(serviceRegistrationConfiguration,"POST", 
                            "/v2/documentSummarizers", requestBody,
                            timeout, affinityToken, null);        

            // Remove input from response
            if (cachedResponse.StatusCode == 200) {
                string jsonInputRemoved;
                // A 200 body must be a JSON object; if it is not, JObject.Parse throws and the
                // exception leaves the method without returning a response.
                JObject cachedResponseJson = JObject.Parse(cachedResponse.Body);
                cachedResponseJson.Remove("input");
                // The body is written back as indented JSON, so its formatting can change even
                // when no input key existed, since Remove then just returns false.
                jsonInputRemoved = cachedResponseJson.ToString(Formatting.Indented);
                cachedResponse.Body = jsonInputRemoved;
            }
                    
            return cachedResponse;
        }

        public CachedHttpResponse CreateDocumentTagger(string requestBody, string affinityToken, long timeout)
        {
            Service.Domain.ServiceRegistrationConfiguration serviceRegistrationConfiguration 
                            = PccHandler.ServiceConfigurationsCache.GetServiceConfiguration(ServiceName);
            
            CachedHttpResponse cachedResponse = this.serviceRequest.IssueRequest(serviceRegistrationConfiguration,"POST", 
                            "/v2/documentTaggers", requestBody,
                            timeout, affinityToken, null);

            // Remove input from response
            if (cachedResponse.StatusCode == 200) {
                string jsonInputRemoved;
                // Same rule as the summarizer: a 200 reply whose body is not a JSON object makes
                // Parse throw out of this method.
                JObject cachedResponseJson = JObject.Parse(cachedResponse.Body);
                cachedResponseJson.Remove("input");
                jsonInputRemoved = cachedResponseJson.ToString(Formatting.Indented);
                cachedResponse.Body = jsonInputRemoved;
            }
                    
            return cachedResponse;
        }

        /// <summary>
        /// Unlike the summarizer and tagger, the input object stays in the reply; only its
        /// contextId is removed.
        /// </summary>
        public CachedHttpResponse CreateDocumentClassifier(string requestBody, string affinityToken, long timeout)
        {
            Service.Domain.ServiceRegistrationConfiguration serviceRegistrationConfiguration 
                            = PccHandler.ServiceConfigurationsCache.GetServiceConfiguration(ServiceName);
            
            CachedHttpResponse cachedResponse = this.serviceRequest.IssueRequest(serviceRegistrationConfiguration,"POST", 
                            "/v2/documentClassifiers", requestBody,
                            timeout, affinityToken, null);

            // Remove contextId from the input in the response
            if (cachedResponse.StatusCode == 200) {
                JObject cachedResponseJson = JObject.Parse(cachedResponse.Body);
                // The cast throws if input exists but is not an object; a missing input gives
                // null, and the body is still re-serialized with the same content.
                JObject input = (JObject)cachedResponseJson["input"];
                if (input != null) {
                    input.Remove("contextId");
                }
                cachedResponse.Body = cachedResponseJson.ToString(Formatting.Indented);
            }
                    
            return cachedResponse;
        }

        public CachedHttpResponse CreateDocumentQuerier(string requestBody, string affinityToken, long timeout)
        {
            Service.Domain.ServiceRegistrationConfiguration serviceRegistrationConfiguration 
                            = PccHandler.ServiceConfigurationsCache.GetServiceConfiguration(ServiceName);
            
            CachedHttpResponse cachedResponse = this.serviceRequest.IssueRequest(serviceRegistrationConfiguration,"POST", 
                            "/v2/documentQueriers", requestBody,
                            timeout, affinityToken, null);

            // Remove contextId from the input in the response
            if (cachedResponse.StatusCode == 200) {
                JObject cachedResponseJson = JObject.Parse(cachedResponse.Body);
                // Trims input the same way as the classifier: an input of
                // {"contextId":"c","query":"q"} leaves only {"query":"q"}.
                JObject input = (JObject)cachedResponseJson["input"];
                if (input != null) {
                    input.Remove("contextId");
                }
                cachedResponse.Body = cachedResponseJson.ToString(Formatting.Indented);
            }
                    
            return cachedResponse;
        }
    }
}
