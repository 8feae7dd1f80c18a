/*
 * Calls a redaction service and a process-state service and returns their raw response bodies. It
 * looks up each service's registration by name in PccHandler.ServiceConfigurationsCache.
 * CreateMarkupBurner posts a burn job to the "Redaction" registration. GetMarkupBurner reads a job
 * by id under the same path prefix, but from the process-state-service registration. Both compute
 * the time left before stopTime and throw instead of sending once it has run out. All HTTP traffic
 * goes through GetResponseString and the injected IServiceHttpRequest.
 */
using CommonCode;
using Ninject;
using NLog;
using Service.Domain;
using System;
using Service.Infrastructure;
using Newtonsoft.Json;

namespace MiveNia {
    /// <summary>
    /// Provides APIs to the Redaction Service.
    /// </summary>
    class PccRedactionService : IPccRedactionService {
        #region fields

        /// <summary>
        /// Path prefix shared by both the create and get markup burner requests.
        /// </summary>
        const string RedactionServicePath = "/PCCIS/V1";
        const string RedactionServiceName = "Redaction";
        const string ProcessStateServiceName = "process-state-service";

        readonly IApplicationConfig applicationConfig;
        readonly IServiceHttpRequest serviceRequest;

        static readonly NLog.Logger logger = LogManager.GetCurrentClassLogger();

        #endregion

        /// <summary>
        /// Constructor.
        /// </summary>
        public PccRedactionService(IApplicationConfig applicationConfig, IServiceHttpRequest serviceRequest) {
            this.applicationConfig = applicationConfig;
            this.serviceRequest = serviceRequest;
        }

        #region helper functions

        /// <summary>
        /// Request server status from Redaction Host.
        /// </summary>
        public string RequestServerStatus() {
            using (IStatisticsTimer perfTimer = PccHandler.Kernel.Get<IStatisticsTimer>()) {
                perfTimer.Begin("Time|RedactionService|Status");
                var registration = PccHandler.ServiceConfigurationsCache.GetServiceConfiguration(RedactionServiceName);
                // A GET with no body, passing 5000 as the final argument to IssueRequest.
                return GetResponseString(registration, "/Service/Current/Info", "GET", null, 5000);
            }
        }

        public string CreateMarkupBurner(string documentFileId, string markupFileId, string[] formFields, 
            RedactionServiceRedactionOptions redactionOptions, long minSecondsAvailable, long stopTime) {
            using (IStatisticsTimer perfTimer = PccHandler.Kernel.Get<IStatisticsTimer>()) {
                perfTimer.Begin("Time|RedactionService|CreateMarkupBurner");

                string uriString = $"{RedactionServicePath}/MarkupBurner";
                var jsonObject = new RedactionServiceCreateMarkupBurnerRequest() {
                    input = new RedactionServiceCreateMarkupBurnerRequestInput() {
                        documentFileId = documentFileId,
                        markupFileId = markupFileId
                    },
                    minSecondsAvailable = minSecondsAvailable
                };
                // An empty array leaves removeFormFields unset. A null formFields throws here.
                if (formFields.Length > 0) {
                    jsonObject.input.removeFormFields = formFields;
                }
                jsonObject.input.redactionOptions = redactionOptions;

                string jsonString = JsonConvert.SerializeObject(jsonObject);

                DateTime end = DateTime.UtcNow;
                // Same deadline arithmetic as the raster service, with stopTime in milliseconds
                // since 2013-01-01 UTC. The result only decides whether to send; stopTime itself
                // is what gets passed on.
                int timeoutLeft = (int) (stopTime - ((long) (end - new DateTime(2013, 1, 1)).TotalMilliseconds));
                if (timeoutLeft > 0) {
                    var registration = PccHandler.ServiceConfigurationsCache.GetServiceConfiguration(RedactionServiceName);
                    return GetResponseString(registration, uriString, "POST", jsonString, stopTime);
                }
                else {
                    throw new TimeoutException("Redaction Service request to create markup burner has exceeded time limit");
                }
            }
        }

        public string GetMarkupBurner(string markupBurnerId, long stopTime) {
            using (IStatisticsTimer perfTimer = PccHandler.Kernel.Get<IStatisticsTimer>()) {
                perfTimer.Begin("Time|RedactionService|GetMarkupBurner");

                string uriString = $"{RedactionServicePath}/MarkupBurner/{markupBurnerId}";

                DateTime end = DateTime.UtcNow;
                int timeoutLeft = (int) (stopTime - ((long) (end - new DateTime(2013, 1, 1)).TotalMilliseconds));
                if (timeoutLeft > 0) {
                    // The burner is read back through the process-state-service registration, not
                    // the Redaction one it was created with.
                    var registration = PccHandler.ServiceConfigurationsCache.GetServiceConfiguration(ProcessStateServiceName);
                    return GetResponseString(registration, uriString, "GET", null, stopTime);
                }
                else {
                    throw new TimeoutException("Redaction Service request to get markup burner has exceeded time limit");
                }
            }
        }

        /// <summary>
        /// Returns the body whatever the status code is. Error handling is left to
        /// IServiceHttpRequest and to callers.
        /// </summary>
        string GetResponseString(ServiceRegistrationConfiguration registration, string uriString, string httpMethod, string requestBody, long stopTime) {
            var responseBody = serviceRequest.IssueRequest(registration, httpMethod, uriString, requestBody, stopTime);
            return responseBody.Body;
        }
        #endregion
    }
}
