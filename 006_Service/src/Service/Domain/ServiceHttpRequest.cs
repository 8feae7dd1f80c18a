using CommonCode;
using Newtonsoft.Json;
using NLog;
using MiveNia;
using Service.Infrastructure;
using ServiceHost.HttpHandlers;
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Service.Domain
{
    /// <summary>
    /// Provide management of request to dependant services.
    /// </summary>
    internal class ServiceHttpRequest : IServiceHttpRequest
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Send a request to a named service and wait for response.
        /// </summary>
        /// <param name="reg">
        /// Registration information for service.
        /// </param>
        /// <param name="httpMethod">
        /// </param>
        /// <param name="uriString">
        /// The uri path to request.
        /// </param>
        /// <param name="jsonBody">
        /// An object to serielze as the body of the reqeust
        /// </param>
        /// <param name="timeout">
        /// Represents a timeout value in milliseconds to be applied to the request. If the timeout property is not set then
        /// an default of 30 seconds is applied.
        /// </param>
        /// <param name="affinityToken">
        /// Optional string that will specify an affinity token to use (server will generate if not set)
        /// </param>
        /// <param name="loggingOptions">
        /// Logging options override
        /// </param>
        /// <returns>
        /// HttpActionResult
        /// </returns>
        public CachedHttpResponse IssueRequest(ServiceRegistrationConfiguration reg, string httpMethod, string uriString, string jsonBody, long timeout, string affinityToken = null, RequestLoggingOptions loggingOptions = null)
        {
            HttpContent requestContent = null;
            if (!string.IsNullOrEmpty(jsonBody))
            {
                // An empty or null body sends no content at all rather than an empty JSON
                // document.
                requestContent = new StringContent(jsonBody, Encoding.UTF8, "application/json");
            }

            // ResponseContentRead buffers the whole body before returning, so the response can be
            // disposed right after it is read.
            using (var responseMessage = IssueServiceRequest(reg, httpMethod, uriString, null, requestContent, jsonBody, HttpCompletionOption.ResponseContentRead, timeout, affinityToken, loggingOptions))
            {
                string responseBody = null;
                // The body is always decoded as UTF-8, whatever charset the response declares.
                using (var responseReader = new StreamReader(responseMessage.Content.ReadAsStream(), Encoding.UTF8))
                {
                    responseBody = responseReader.ReadToEnd();
                    logger.EndRequest(responseBody, GetLoggingOptions(loggingOptions).LogResponseBody);
                    return new CachedHttpResponse()
                    {
                        StatusCode = (int)responseMessage.StatusCode,
                        StatusDescription = responseMessage.ReasonPhrase,
                        Body = responseBody
                    };
                }
            }
        }

        /// <summary>
        /// Send a request to a named service with a stream body and wait for response.
        /// </summary>
        /// <param name="reg">
        /// Registration information for service.
        /// </param>
        /// <param name="httpMethod">
        /// </param>
        /// <param name="uriString">
        /// The uri path to request.
        /// </param>
        /// <param name="body">
        /// Stream object to read for the request body
        /// </param>
        /// <param name="contentType">
        /// The content type
        /// </param>
        /// <param name="timeout">
        /// Represents a timeout value in milliseconds to be applied to the request. If the timeout property is not set then
        /// an default of 30 seconds is applied.
        /// </param>
        /// <param name="affinityToken">
        /// Optional string that will specify an affinity token to use (server will generate if not set)
        /// </param>
        /// <param name="loggingOptions">
        /// Logging options override
        /// </param>
        /// <returns>
        /// HttpActionResult
        /// </returns>
        public CachedHttpResponse IssueRequestWithStream(ServiceRegistrationConfiguration reg, string httpMethod, string uriString, Stream body, string contentType, long timeout, string affinityToken = null, RequestLoggingOptions loggingOptions = null)
        {
            // A null stream is rejected here. Otherwise StreamContent would fail later inside the
            // retry loop.
            if (body == null)
            {
                throw new System.ArgumentException("parameter 'body' must be of type Stream");
            }

            HttpContent requestContent = new StreamContent(body);
            requestContent.Headers.Add("Content-Type", contentType);

            using (var responseMessage = IssueServiceRequest(reg, httpMethod, uriString, null, requestContent, null, HttpCompletionOption.ResponseContentRead, timeout, affinityToken, loggingOptions))
            {
                string responseBody = null;
                using (var responseReader = new StreamReader(responseMessage.Content.ReadAsStream(), Encoding.UTF8))
                {
                    responseBody = responseReader.ReadToEnd();
                    logger.EndRequest(responseBody, GetLoggingOptions(loggingOptions).LogResponseBody);
                    return new CachedHttpResponse()
                    {
                        StatusCode = (int)responseMessage.StatusCode,
                        StatusDescription = responseMessage.ReasonPhrase,
                        Body = responseBody
                    };
                }
            }
        }

        /// <summary>
        /// Send a request to a named service and wait for response.. Return symphony content and subsequently the service response
        /// </summary>
        /// <param name="reg">
        /// Registration information for service.
        /// </param>
        /// <param name="httpMethod">
        /// </param>
        /// <param name="uriString">
        /// The uri path to request.
        /// </param>
        /// <param name="headers">
        /// Additional headers to pass to service.
        /// </param>
        /// <param name="jsonBody">
        /// An object to serielze as the body of the reqeust
        /// </param>
        /// <param name="timeout">
        /// Represents a timeout value in milliseconds to be applied to the request. If the timeout property is not set then
        /// an default of 30 seconds is applied.
        /// </param>
        /// <param name="affinityToken">
        /// Optional string that will specify an affinity token to use (server will generate if not set)
        /// </param>
        /// <param name="loggingOptions">
        /// Logging options override
        /// </param>
        /// <returns>
        /// HttpActionResult
        /// </returns>
        /// <remarks>
        /// It is important to emphasize that you need to Dispose the IStreamedHttpResponse when done with it
        /// </remarks>
        public IStreamedHttpResponse IssueRequestForStream(ServiceRegistrationConfiguration reg, string httpMethod, string uriString, NameValueCollection headers, string jsonBody, long timeout, string affinityToken = null, RequestLoggingOptions loggingOptions = null)
        {
            HttpContent requestContent = null;
            if (!string.IsNullOrEmpty(jsonBody))
            {
                requestContent = new StringContent(jsonBody, Encoding.UTF8, "application/json");
            }

            // ResponseHeadersRead returns once the headers arrive. The response is not disposed
            // here: StreamedHttpResponse takes ownership, and the caller must dispose it.
            var responseMessage = IssueServiceRequest(reg, httpMethod, uriString, headers, requestContent, jsonBody, HttpCompletionOption.ResponseHeadersRead, timeout, affinityToken, loggingOptions);
            return new StreamedHttpResponse(this, responseMessage);
        }

        private HttpResponseMessage IssueServiceRequest(ServiceRegistrationConfiguration reg, string httpMethod, string uriString, NameValueCollection headers, HttpContent requestContent, string jsonBody, HttpCompletionOption completionOption, long timeout, string affinityToken, RequestLoggingOptions loggingOptions)
        {
            // The timeout is treated as an absolute deadline in milliseconds since a fixed epoch,
            // not as a duration. The difference gives the time left. For example, a deadline 5000
            // ms ahead of now leaves 5000 ms for all attempts.
            var timePassed = (long)(DateTime.UtcNow - new DateTime(2013, 1, 1)).TotalMilliseconds;
            var actualTimeout = timeout - timePassed;

            var stopWatch = new Stopwatch();
            stopWatch.Restart();

            var serviceRegistrationInformation = reg.RegistrationInformation;

            // A deadline that has already passed skips the loop entirely and goes straight to the
            // "Unable to contact" exception.
            while (stopWatch.ElapsedMilliseconds < actualTimeout)
            {
                // A null registration means either no cached entry or a previous connection
                // failure. Each new lookup gets only the time that remains.
                if (serviceRegistrationInformation == null)
                {
                    logger.Info("Locating {0} Service", reg.Name);
                    RegistrationService rs = new RegistrationService(logger, "127.0.0.1");
                    serviceRegistrationInformation = rs.FindService(reg.Name, (uint)(actualTimeout - stopWatch.ElapsedMilliseconds));
                    reg.RegistrationInformation = serviceRegistrationInformation;
                }

                if (serviceRegistrationInformation != null)
                {
                    try
                    {
                        string address = serviceRegistrationInformation.Address;
                        if (string.IsNullOrEmpty(address))
                        {
                            address = "127.0.0.1";
                        }

                        logger.Info("Requesting {0} {1} from {2} timeout {3}", httpMethod, uriString, reg.Name, (int)(actualTimeout - stopWatch.ElapsedMilliseconds));

                        var fullUrl = "http://" + address + ":" + serviceRegistrationInformation.Port.ToString() + uriString;

                        var response = IssueServiceRequestWithMethod(reg, new HttpMethod(httpMethod), fullUrl, requestContent, jsonBody, headers, completionOption, affinityToken, (int)(actualTimeout - stopWatch.ElapsedMilliseconds));
                        // Writing the registration back keeps the working address on the shared
                        // configuration for later requests.
                        reg.RegistrationInformation = serviceRegistrationInformation;
                        return response;
                    }
                    catch (HttpRequestException e)
                    {
                        logger.Debug("IssueServiceRequestWithMethod Failure: {0}", serviceRegistrationInformation);
                        // Only connection failures are retried, because the request never left.
                        // Any other HTTP error may have reached the service and is rethrown.
                        if (e.HttpRequestError == HttpRequestError.ConnectionError)
                        {
                            // The request hasn't been sent
                            // Connection could not be established for some reason
                            serviceRegistrationInformation = null;
                            // Clearing the shared registration forces a fresh lookup on the next
                            // pass, which may find the service at a new address or port.
                            reg.RegistrationInformation = serviceRegistrationInformation;

                            logger.Error("Retrying to establish connection to {0}!", reg.Name);
                            // A short pause between reconnection attempts. The loop still stops at
                            // the deadline.
                            Thread.Sleep(300);
                            continue;
                        }

                        logger.Error("HTTP Error calling {0}:{1}", reg.Name, e.ToString());
                        throw;
                    }
                    catch (TaskCanceledException e)
                    {
                        logger.Error("Error calling {0}:{1}, no time left", reg.Name, e.ToString());
                        // Cancellation comes from the per-request timeout token. It is rethrown as
                        // a general timeout naming the service.
                        throw new Exception($"Timed out to contact {reg.Name}", e);
                    }
                    catch (Exception e)
                    {
                        logger.Error("Error calling {0}:{1}", reg.Name, e.ToString());
                        throw;
                    }
                }
            }

            logger.Error("Unable to contact {0}!", reg.Name);
            throw new Exception($"Unable to contact {reg.Name}");
        }

        private HttpResponseMessage IssueServiceRequestWithMethod(ServiceRegistrationConfiguration reg, HttpMethod httpMethod, string uriString, HttpContent requestContent, string jsonBody, NameValueCollection headers, HttpCompletionOption completionOption, string affinityToken, int timeoutMilliseconds)
        {
            var url = new Uri(uriString);
            logger.BeginRequest(httpMethod.ToString(), url.AbsolutePath, url.Port, reg.Name);
            using (var request = new HttpRequestMessage(httpMethod, uriString))
            {
                request.Headers.Add("Drarivan-Gid", NlogExtensions.GetGid());

                // The Drarivan-Parent-Name: PCCIS is sent only to internal requests.
                request.Headers.Add("Drarivan-Parent-Name", "PCCIS");
                request.Headers.Add("Drarivan-Parent-Pid", Process.GetCurrentProcess().Id.ToString());
                request.Headers.Add("Drarivan-Parent-Taskid", NlogExtensions.GetTaskId().ToString());

                if (headers != null)
                {
                    // Only Range is forwarded from caller headers. The match is case-sensitive, so
                    // a key spelled "range" is dropped.
                    var allowedHeaders = new[] { "Range" };
                    foreach (var key in headers.AllKeys)
                    {
                        if (allowedHeaders.Contains(key))
                        {
                            request.Headers.Add(key, headers[key]);
                        }
                    }
                }

                if (!string.IsNullOrEmpty(affinityToken))
                {
                    request.Headers.Add("Drarivan-Affinity-Token", affinityToken);
                }

                if (!string.IsNullOrEmpty(jsonBody))
                {
                    logger.ReqInput(jsonBody);
                }

                request.Content = requestContent;

                // The remaining time can be zero or negative by the time it is computed. The
                // request then gets a fixed 100000 ms instead of cancelling at once.
                if (timeoutMilliseconds <= 0)
                {
                    timeoutMilliseconds = 100000;
                }
                using (var token = new CancellationTokenSource(TimeSpan.FromMilliseconds(timeoutMilliseconds)))
                {
                    HttpResponseMessage response;
                    try
                    {
                        // The CancellationTokenSource bounds this single attempt. The outer loop
                        // separately enforces the overall deadline.
                        response = RequestUtil.GetInternalHttpClient().Send(request, completionOption, token.Token);
                    }
                    catch
                    {
                        // Keep the content alive so that a retry can send it again.
                        request.Content = null;
                        throw;
                    }

                    // Don't end the response here (in a finally block) for the Stream requests - NLog requires the logging scope to be active while we are 
                    // streaming the response.
                    return response;
                }
            }
        }

        /// <summary>
        /// End the response
        /// </summary>
        /// <param name="response">
        /// The IStreamedHttpResponse to end
        /// </param>
        /// <param name="body">
        /// The body of the response
        /// </param>
        /// <param name="loggingOptions">
        /// Logging options override
        /// </param>
        public void EndResponse(IStreamedHttpResponse response, string body = null, RequestLoggingOptions loggingOptions = null)
        {
            // The response argument is not used. This only closes the logging scope that was left
            // open while the body streamed.
            logger.EndRequest(body, GetLoggingOptions(loggingOptions).LogResponseBody);
        }

        private RequestLoggingOptions GetLoggingOptions(RequestLoggingOptions loggingOptions)
        {
            if (loggingOptions == null)
            {
                return RequestLoggingOptions.Default;
            }

            return loggingOptions;
        }
    }
}
