using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using NLog;
using Ninject;
using MiveNia;
using System.Threading;
using CommonCode;
using Service.Infrastructure;

namespace MiveNia
{
    // Handler for requests to PCCS
    internal class PccConfigurationService : IPccConfigurationService
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();
        private readonly IApplicationConfig applicationConfig;

        /// <summary>
        /// This holds the registration from the last lookup, and it is reused by later calls. A
        /// non-200 status forces a fresh lookup that overwrites it, and an exception resets it to
        /// null.
        /// </summary>
        static ServiceRegistrationInformation configurationServiceRegistrationInformation = null;

        /// <summary>
        /// The name and process id go into the Drarivan-Parent-* headers, and the name is also sent
        /// as callingService.name in the body.
        /// </summary>
        private readonly string drarivanName = "PCCIS";
        private readonly int drarivanPid = Process.GetCurrentProcess().Id;

        /// <summary>
        /// Constructs an instance with the given application configuration.
        /// </summary>
        /// <param name="applicationConfig">Configuration data</param>
        public PccConfigurationService(IApplicationConfig applicationConfig)
        {
            this.applicationConfig = applicationConfig;
        }

        /// <summary>
        /// Gets the feature toggles from the configuration service.
        /// </summary>
        /// <returns>The response body returned by the configuration service.</returns>
        /// <param name="featureToggles">Feature toggles to request.</param>
        public string GetFeatureToggles(Dictionary<string, bool> featureToggles)
        {
            // This path is appended to the service's base address inside IssueRequest.
            var path = "/CONF/getFeatureToggles";
            
            FeatureToggleRequest requestBody = new FeatureToggleRequest
            {
                data = new FeatureToggleRequestData
                {
                    callingService = new CallingService
                    {
                        name = drarivanName,
                        port = 12345    // works for now, but not really a port
                    },
                    featureToggles = featureToggles 
                }
            };

            // The using block disposes the timer once IssueRequest returns or throws.
            using (var statisticsTimer = PccHandler.Kernel.Get<IStatisticsTimer>())
            {
                statisticsTimer.Begin("Time|ConfigurationService|PCCIS Configuration");

                string requestBodyString = JsonConvert.SerializeObject(requestBody);
                // If the service cannot be reached within the time budget, IssueRequest throws and
                // the exception leaves this method.
                string x = IssueRequest(path, requestBodyString);
                return x;
            }
        }

        /// <summary>
        /// This returns the body of the first POST that answers with HTTP 200.
        /// </summary>
        private string IssueRequest(string uriString, string jsonBody)
        {
            // Get the configured internal operation timeout. This is the total amount of time to keep
            // trying to get a response from the configuration service.
            var totalTimeoutValue = (uint)(applicationConfig.InternalOperationTimeout > 0 ? applicationConfig.InternalOperationTimeout : 0);

            // Start with a minimum value just in case configuration service takes a bit to get ready.
            totalTimeoutValue = Math.Max(totalTimeoutValue, 300000); // 5 minutes 

            // For example, an InternalOperationTimeout of 60000 still yields a budget of 300000
            // ms, while 600000 is kept as it is. The stopwatch is compared against that budget on
            // each pass.
            Stopwatch s = new Stopwatch();
            s.Restart();

            // Starting from the cached registration lets a known service skip the lookup.
            var info = configurationServiceRegistrationInformation;
            while (s.ElapsedMilliseconds < totalTimeoutValue)
            {
                if (info == null)
                {
                    logger.Info($"Locating Configuration Service");

                    RegistrationService registrationService = new RegistrationService(logger, "127.0.0.1", 0);
                    // FindService receives the full budget, not the time left on the stopwatch.
                    info = registrationService.FindService("configuration-service", totalTimeoutValue);

                    // Retain in global
                    configurationServiceRegistrationInformation = info;
                }

                // When the lookup returned null, the loop simply goes around again, without a
                // pause, until the stopwatch passes the budget.
                if (info != null)
                {
                    try
                    {
                        string uri;
                        HttpStatusCode status = HttpStatusCode.NotFound;

                        logger.Info($"Requesting Configuration Service");

                        // The port is read from the static field, which at this point holds the
                        // same registration as info.
                        uri = $"http://127.0.0.1:{configurationServiceRegistrationInformation.Port}{uriString}";

                        // Passing a timeout of 0 leaves the HttpWebRequest default timeout in
                        // place.
                        var response = IssueServiceRequestWithMethod("POST", uri, jsonBody, 0, out status);
                        // HttpWebRequest throws on error statuses, so this branch sees only
                        // non-error codes other than 200. Clearing info makes the next pass repeat
                        // the lookup, with no pause.
                        if (status != HttpStatusCode.OK)
                        {
                            info = null;
                            continue;
                        }

                        configurationServiceRegistrationInformation = info;
                        return response;
                    }
                    catch (Exception e)
                    {
                        logger.Error($"Error calling Configuration Service:" + e.ToString());

                        // Any exception, including connection failures and error statuses, drops
                        // the shared registration for all instances. A 300 ms wait follows before
                        // the next attempt.
                        info = null;
                        configurationServiceRegistrationInformation = info;

                        logger.Error($"Retrying to establish connection to Configuration Service!");
                        Thread.Sleep(300);  // give a little time to try again
                    }
                }
            }

            // This point is reached only once the stopwatch exceeds the budget, and callers
            // receive a plain Exception.
            logger.Error($"Unable to contact configuration Service!");
            throw new Exception("Unable to contact Configuration Service");
        }

        /// <summary>
        /// Performs one synchronous exchange: it writes jsonBody as UTF-8 without a byte order
        /// mark, reads the whole response as UTF-8, and reports the status through the out
        /// parameter.
        /// </summary>
        private string IssueServiceRequestWithMethod(string httpMethod, string uriString, string jsonBody, int timeoutMilliseconds, out HttpStatusCode status)
        {
            HttpWebRequest webRequest = null;
            string responseHttpBody = null;

            var uri = new Uri(uriString);
            logger.BeginRequest(httpMethod, uri.AbsolutePath, uri.Port, "ConfigurationService");
            webRequest = (HttpWebRequest)WebRequest.Create(uriString);
            webRequest.ServicePoint.BindIPEndPointDelegate = RequestUtil.OnlyAllowIPv4Connections;
            webRequest.Method = httpMethod;
            webRequest.KeepAlive = true;
            webRequest.Pipelined = true;
            webRequest.ContentType = "application/json";

            // The tracing headers carry the current gid and task id along with this process's name
            // and pid.
            webRequest.Headers.Add($"Drarivan-Gid:{NlogExtensions.GetGid()}");
            webRequest.Headers.Add($"Drarivan-Parent-Name:{drarivanName}");
            webRequest.Headers.Add($"Drarivan-Parent-Pid:{drarivanPid}");
            webRequest.Headers.Add($"Drarivan-Parent-Taskid:{NlogExtensions.GetTaskId()}");

            if (timeoutMilliseconds > 0)
            {
                webRequest.Timeout = timeoutMilliseconds;
            }

            // Disposing the writer closes the request stream, which completes the body before
            // GetResponse is called below.
            using (var sw = new StreamWriter(webRequest.GetRequestStream(), new UTF8Encoding(false)))
            {
                sw.Write(jsonBody);
            }

            using (var httpResponse = (HttpWebResponse)webRequest.GetResponse())
            {
                using (var responseReader = new StreamReader(httpResponse.GetResponseStream(), Encoding.UTF8))
                {
                    responseHttpBody = responseReader.ReadToEnd();
                    logger.EndRequest(responseHttpBody, true);
                }

                // The status is captured only after the body has been read; if GetResponse throws,
                // the out value is never assigned and the exception propagates.
                status = httpResponse.StatusCode;
                httpResponse.Close();
            }

            return responseHttpBody;
        }
    }
}
