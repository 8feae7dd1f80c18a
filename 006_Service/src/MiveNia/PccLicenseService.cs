/*
 * Gets license information from a local licensing service, which it finds through service
 * registration and then calls over HTTP. RequestClientViewerLicense checks the format of its
 * inputs and then runs RequestLicense. RequestLicense locates the service, stores its address and
 * port in a static field shared by all instances, and polls /LIC/isLicensed until it gets a 200
 * reply or its time budget runs out. ReportData posts to /LIC/reportData through a retrying
 * wrapper that reads the same static field, so a successful lookup must have happened first.
 */
using CommonCode;
using NLog;
using Ninject;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Service.Infrastructure;

namespace MiveNia
{
    class PccLicenseService : IPccLicenseService
    {
        private static NLog.Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Accepts exactly two runs of digits separated by a dot: "12.3" passes, while "12" and
        /// "12.3.4" fail.
        /// </summary>
        private static readonly Regex licenseVersionChecker = new Regex(@"^[0-9]+\.[0-9]+$");
        /// <summary>
        /// Accepts four hex groups of any length and either case, joined by hyphens, such as
        /// "a1-B2-c3-d4". A five-group GUID fails.
        /// </summary>
        private static readonly Regex licenseInitializationVectorChecker = new Regex(@"^[0-9a-fA-F]+-[0-9a-fA-F]+-[0-9a-fA-F]+-[0-9a-fA-F]+$");

        private readonly IApplicationConfig applicationConfig;

        public PccLicenseService(IApplicationConfig applicationConfig)
        {
            this.applicationConfig = applicationConfig;
        }

        /// <summary>
        /// Throws ArgumentException naming the failing parameter before any network work, so
        /// malformed input never triggers a service lookup. The timer starts before validation, so
        /// rejected calls are timed as well.
        /// </summary>
        public string RequestClientViewerLicense(string version, string initializationVector, int product)
        {
            using (var t = PccHandler.Kernel.Get<IStatisticsTimer>())
            {
                t.Begin("Time|LicenseService|ClientViewerLicense");
                if (licenseVersionChecker.Match(version).Success == false)
                    throw new ArgumentException("Value does not match required format", "version");
                if (licenseInitializationVectorChecker.Match(initializationVector).Success == false)
                    throw new ArgumentException("Value does not match required format", "initializationVector");

                return RequestLicense();
            }
        }

        /// <summary>
        /// Posts body unchanged as the JSON payload. A non-positive InternalOperationTimeout leaves
        /// the default request timeout in place; the same setting also bounds the retries in
        /// IssueRequest.
        /// </summary>
        public void ReportData(string body)
        {
            using (var t = PccHandler.Kernel.Get<IStatisticsTimer>())
            {
                t.Begin("Time|LicensingService|ReportData");
                IssueRequest("/reportData", body, applicationConfig.InternalOperationTimeout);
            }
        }

        /// <summary>
        /// Alternates between looking up the service and requesting from it until the budget runs
        /// out. Negative config values become 0 before the cast to uint, and then the floor
        /// applies: 60000 becomes 300000, while 600000 stays 600000. The return value is the body
        /// of the first 200 reply.
        /// </summary>
        private string RequestLicense()
        {
            uint timeout = (uint)(applicationConfig.InternalOperationTimeout > 0 ? applicationConfig.InternalOperationTimeout : 0);
            // Always use at least a five minute timeout for the Licensing Service.
            timeout = Math.Max(timeout, 300000u);

            var stopwatch = new Stopwatch();
            stopwatch.Restart();

            // Starts from the cached registration, so a service found by an earlier call on any
            // instance or thread is reused without a new lookup.
            var retListenerInfo = licenseServiceRegistrationInformation;
            while (stopwatch.ElapsedMilliseconds < timeout)
            {
                if (retListenerInfo == null)
                {
                    logger.Info("Locating Licensing Service");
                    // The lookup runs against the local host. If FindService returns null, both
                    // variables stay null and the next pass tries the lookup again.
                    var registrationService = new RegistrationService(logger, "127.0.0.1", 0);
                    retListenerInfo = registrationService.FindService("licensing-service", timeout);
                    licenseServiceRegistrationInformation = retListenerInfo;
                }

                if (retListenerInfo != null)
                {
                    try
                    {
                        var status = HttpStatusCode.NotFound;
                        logger.Info("Requesting license status from Licensing Service");
                        // The URL is built from the static field rather than the local copy; right
                        // after a lookup, both hold the same value.
                        string uriString = "http://" + licenseServiceRegistrationInformation.Address + ":" + licenseServiceRegistrationInformation.Port + "/LIC/isLicensed";

                        // A timeout of 0 keeps HttpWebRequest's default, and logging is switched
                        // off for this call. GetResponse throws on error statuses, which the catch
                        // below handles, so the status check here covers other non-200 replies.
                        var requestString = IssueServiceRequestWithMethod("POST", uriString, 0, out status, false);

                        if (status != HttpStatusCode.OK)

                        {
                            // Something may have gone wrong; try to find the service again.
                            retListenerInfo = null;
                            continue;
                        }

                        licenseServiceRegistrationInformation = retListenerInfo;
                        return requestString;
                    }
                    catch (Exception ex)
                    {
                        // Any failure of the request clears the cached registration for all
                        // callers, and the loop waits 300 ms before trying again.
                        logger.Error("Error calling License Service:" + ex.ToString());
                        retListenerInfo = licenseServiceRegistrationInformation = null;
                        logger.Error("Retrying to establish connection to License Service!");
                        Thread.Sleep(300);
                        continue;
                    }
                }
            }
            logger.Error("Unable to contact license Service!");
            // Reached only once the stopwatch passes the budget; the thrown type is the base
            // Exception.
            throw new Exception("Unable to contact License Service");
        }

        /// <summary>
        /// Shared across all instances and threads; null means the service must be located before
        /// any request. IssueRequest_Internal reads it without checking for null.
        /// </summary>
        private static ServiceRegistrationInformation licenseServiceRegistrationInformation = null;

        /// <summary>
        /// Header values sent with every request; drarivanPid is captured when each instance is
        /// created.
        /// </summary>
        private string drarivanName = "PCCIS";
        private int drarivanPid = Process.GetCurrentProcess().Id;

        /// <summary>
        /// Sends a request with no body and returns the response text, with the status code passed
        /// back through status. The status is set only when a response arrives; if an exception is
        /// thrown, the caller gets no status. KeepAlive and Pipelined let repeated calls reuse the
        /// connection.
        /// </summary>
        private string IssueServiceRequestWithMethod(string httpMethod, string uriString, int timeoutMilliseconds, out HttpStatusCode status, bool logRequest)
        {
            HttpWebRequest request = null;
            String result = null;
            if (logRequest)
            {
                var currentUri = new Uri(uriString);
                logger.BeginRequest(httpMethod, currentUri.AbsolutePath, currentUri.Port, "LicenseService");
            }

            request = (HttpWebRequest)WebRequest.Create(uriString);

            //Make sure we are using IPv4
            request.ServicePoint.BindIPEndPointDelegate = (servicePoint, remoteEndPoint, bindIPEndPointRetryCount) => RequestUtil.OnlyAllowIPv4Connections(servicePoint, remoteEndPoint, bindIPEndPointRetryCount);
            request.Method = httpMethod;
            request.KeepAlive = true;
            request.Pipelined = true;
            request.Headers.Add(string.Format("Drarivan-Gid:{0}", NlogExtensions.GetGid()));
            request.Headers.Add(string.Format("Drarivan-Parent-Name:{0}", drarivanName));
            request.Headers.Add(string.Format("Drarivan-Parent-Pid:{0}", drarivanPid));
            request.Headers.Add(string.Format("Drarivan-Parent-Taskid:{0}", NlogExtensions.GetTaskId()));
            if (timeoutMilliseconds > 0)
                request.Timeout = timeoutMilliseconds;

            using (var response = (HttpWebResponse)request.GetResponse())
            {
                using (var responseStream = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    result = responseStream.ReadToEnd();
                    logger.EndRequest(result, true);
                }
                status = response.StatusCode;
                response.Close();
            }
            return result;
        }

        /// <summary>
        /// Same retry policy as the conversion services: only refused or reset socket connections
        /// are retried, every 300 ms, until InternalOperationTimeout has elapsed across all
        /// attempts. Every other failure is rethrown at once.
        /// </summary>
        private string IssueRequest(string uriString, string jsonBody, int timeoutMilliseconds = 0)
        {
            string result = null;
            var retryRequest = true;
            var stopwatch = new System.Diagnostics.Stopwatch();
            stopwatch.Start();
            while (retryRequest)
            {
                try
                {
                    retryRequest = false;
                    result = IssueRequest_Internal(uriString, jsonBody, timeoutMilliseconds);
                }
                catch (Exception e)
                {
                    if (e is WebException || e is IOException)
                    {
                        SocketException sockException = e.InnerException as SocketException;
                        if (sockException == null && e.InnerException != null)
                            sockException = e.InnerException.InnerException as SocketException;

                        if (sockException != null)
                        {
                            // If the service has been recently restarted we may not have been able to obtain
                            // the new service data; just put this thread to sleep for a little bit unless we've
                            // been doing this too long.
                            if (sockException.ErrorCode == 10061 ||     // Connection refused
                                sockException.ErrorCode == 10054)       // Connection reset by host
                            {
                                if (stopwatch.ElapsedMilliseconds > applicationConfig.InternalOperationTimeout)
                                    throw;

                                Thread.Sleep(300);
                                retryRequest = true;
                                continue;
                            }
                        }

                        throw;
                    }
                    else
                        throw;
                }
            }

            return result;
        }

        private string IssueRequest_Internal(string uriString, string jsonString, int timeoutMilliseconds)
        {
            HttpWebRequest request = null;
            String result = null;
            string licenseServicePrefix = "LIC";
            var uri = new Uri(@"http://" + licenseServiceRegistrationInformation.Address + @":" + (licenseServiceRegistrationInformation.Port) + @"/" + licenseServicePrefix + uriString);
            logger.BeginRequest("POST", uriString, uri.Port, licenseServicePrefix);
            request = (HttpWebRequest)WebRequest.Create(uri);

            //Make sure we are using IPv4
            request.ServicePoint.BindIPEndPointDelegate = (servicePoint, remoteEndPoint, bindIPEndPointRetryCount) => RequestUtil.OnlyAllowIPv4Connections(servicePoint, remoteEndPoint, bindIPEndPointRetryCount);
            request.Method = "POST";
            request.ContentType = "application/json;charset=utf-8";
            request.Headers.Add(string.Format("Drarivan-Gid:{0}", NlogExtensions.GetGid()));
            request.Headers.Add(string.Format("Drarivan-Parent-Name:{0}", drarivanName));
            request.Headers.Add(string.Format("Drarivan-Parent-Pid:{0}", drarivanPid));
            request.Headers.Add(string.Format("Drarivan-Parent-Taskid:{0}", NlogExtensions.GetTaskId()));
            if (timeoutMilliseconds > 0)
                request.Timeout = timeoutMilliseconds;
            // Disposing the writer closes the request stream before GetResponse, which completes
            // the upload.
            using (var writer = new StreamWriter(request.GetRequestStream(), new UTF8Encoding(false)))
                writer.Write(jsonString);

            using (var response = (HttpWebResponse)request.GetResponse())
            {
                using (var responseStream = new StreamReader(response.GetResponseStream(), new UTF8Encoding(false)))
                {
                    result = responseStream.ReadToEnd();
                    logger.EndRequest(result, true);
                }

                response.Close();
            }

            return result;
        }
    }
}
