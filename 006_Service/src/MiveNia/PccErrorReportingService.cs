/*
 * Reports errors and resource relations to an error reporting service by posting JSON through
 * HttpWebRequest. Each request carries headers with the current log group ID, this process's ID
 * and the current task ID. ReportError and ReportRelation turn an absolute stopTime into a
 * remaining budget, send through IssueRequest, and return the ID from the reply, or null after
 * logging any failure. The OnThread variants capture the caller's log context first and run the
 * same calls on a background task that nobody waits on. RequestServerStatus bypasses IssueRequest,
 * calls the raw sender with a fixed 5-second timeout and lets its exceptions reach the caller.
 */
using CommonCode;
using NLog;
using Ninject;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Service.Infrastructure;

namespace MiveNia
{
    class PccErrorReportingService : IPccErrorReportingService
    {
        private readonly static Logger logger = LogManager.GetCurrentClassLogger();

        private readonly IApplicationConfig applicationConfig;
        /// <summary>
        /// Sent as the parent-name header on every request.
        /// </summary>
        private string drarivanName = "PCCIS";
        /// <summary>
        /// Sent as the service field in every error and relation body.
        /// </summary>
        private string serviceName = "ImagingServices";
        /// <summary>
        /// Read once when the instance is created and sent as the parent-pid header.
        /// </summary>
        private int drarivanPid = Process.GetCurrentProcess().Id;

        public PccErrorReportingService(IApplicationConfig applicationConfig)
        {
            this.applicationConfig = applicationConfig;
        }

        /// <summary>
        /// Wraps IssueRequest_Internal in a loop that ends after the first successful attempt and
        /// passes a timeout of zero or less through unchanged.
        /// </summary>
        private string IssueRequest(string uriString, string jsonBody, int timeoutMilliseconds = 0)
        {
            string errorReportId = null;

            bool retryRequest = true;

            //Measure total amount of time that we're attempting the request for.
            Stopwatch requestStopwatch = new Stopwatch();
            requestStopwatch.Start();

            while (retryRequest)
            {
                try
                {
                    // Cleared before each attempt so that a successful call ends the loop.
                    retryRequest = false;

                    errorReportId = IssueRequest_Internal(uriString, jsonBody, timeoutMilliseconds);
                }
                catch (Exception e)
                {
                    if (e is WebException || e is IOException)
                    {
                        // The SocketException can be nested one or two levels below the
                        // WebException or IOException, so both levels are checked.
                        SocketException socketException = e.InnerException as SocketException;
                        if (socketException == null && e.InnerException != null)
                        {
                            socketException = e.InnerException.InnerException as SocketException;
                        }

                        if (socketException != null)
                        {
                            // Only refused and reset connections reach the retry branch; every
                            // other socket error and every non-network exception is rethrown at
                            // once.
                            if (socketException.ErrorCode == (int)SocketError.ConnectionRefused
                                || socketException.ErrorCode == (int)SocketError.ConnectionReset)
                            {
                                if (requestStopwatch.ElapsedMilliseconds >= 0) //To comply with old behavior, don't allow any retries for now.
                                {
                                    throw;
                                }

                                //Wait a small delay for any TIME_WAITs to free up, then try again
                                Thread.Sleep(300);
                                retryRequest = true;
                                continue;
                            }
                        }
                        throw;
                    }
                    else
                    {
                        throw;
                    }
                }
            }

            return errorReportId;
        }

        private string IssueRequest_Internal(string uriString, string jsonString, int timeoutMilliseconds)
        {
            HttpWebRequest request = null;
            string response = null;

            // The configured base URI is joined to the path by plain string concatenation, so
            // "/error" is appended directly.
            Uri uri = new Uri(applicationConfig.ErrorReportingServicerUri + uriString);
            logger.BeginRequest("POST", uriString, uri.Port, "ERS");
            request = (HttpWebRequest)WebRequest.Create(uri);
            // Restricts the connection to IPv4 endpoints through the shared RequestUtil delegate.
            request.ServicePoint.BindIPEndPointDelegate = RequestUtil.OnlyAllowIPv4Connections;
            request.Method = "POST";
            request.ContentType = "application/json;charset=utf-8";

            // These headers let the reporting service link the request to the caller's log group
            // and task.
            request.Headers.Add(String.Format("Drarivan-Gid:{0}", NlogExtensions.GetGid()));
            request.Headers.Add(String.Format("Drarivan-Parent-Name:{0}", drarivanName));
            request.Headers.Add(String.Format("Drarivan-Parent-Pid:{0}", drarivanPid));
            request.Headers.Add(String.Format("Drarivan-Parent-Taskid:{0}", NlogExtensions.GetTaskId()));

            // With zero or a negative value the timeout is left at HttpWebRequest's default.
            if (timeoutMilliseconds > 0)
            {
                request.Timeout = timeoutMilliseconds;
            }

            // UTF8Encoding(false) writes no byte-order mark, matching the charset in the content
            // type; disposing the writer closes the request stream, which must happen before
            // GetResponse.
            using (StreamWriter requestStream = new StreamWriter(request.GetRequestStream(), new UTF8Encoding(false)))
            {
                requestStream.Write(jsonString);
            }

            // GetResponse throws WebException for error status codes, so only successful replies
            // are read and logged here.
            using (HttpWebResponse getResponse = (HttpWebResponse)request.GetResponse())
            {
                using (StreamReader httpResponse = new StreamReader(getResponse.GetResponseStream(), new System.Text.UTF8Encoding(false)))
                {
                    response = httpResponse.ReadToEnd();
                    logger.EndRequest(response, true);
                }

                getResponse.Close();
            }

            return response;
        }

        public string RequestServerStatus()
        {
            using (IStatisticsTimer statisticsTimer = PccHandler.Kernel.Get<IStatisticsTimer>())
            {
                statisticsTimer.Begin("Time|ErrorReportingService|Status");

                ErrorReprotingInfoRequest request = new ErrorReprotingInfoRequest()
                {
                    data = new ErrorReprotingInfoRequestData()
                    {
                        pccisVersion = this.GetType().Assembly.GetName().Version.ToString(),
                    }
                };

                string requestBody = JsonConvert.SerializeObject(request);

                //Never wait more than 5 seconds with a status request.
                return IssueRequest_Internal("/info", requestBody, 5000);
            }
        }

        public string ReportError(ResourceType resourceType, string resourceId, int relevance, string errorCode, long stopTime)
        {
            try
            {
                using (IStatisticsTimer statisticsTimer = PccHandler.Kernel.Get<IStatisticsTimer>())
                {
                    statisticsTimer.Begin("Time|ErrorReportingService|ReportError");

                    // Exceptions from any step below, including the deadline check and reply
                    // parsing, are caught at the end and turned into a logged null result.
                    string requestUri = "/error";

                    ErrorReportingReportErrorRequest request = new ErrorReportingReportErrorRequest()
                    {
                        data = new ErrorReportingReportErrorRequestData()
                        {
                            gid = NlogExtensions.GetGid(),
                            service = serviceName,
                            resourceType = GetResourceTypeString(resourceType),
                            resourceId = resourceId,
                            relevance = relevance,
                            errorCode = errorCode,
                            time = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.ffff"),
                        }
                    };

                    string requestBody = JsonConvert.SerializeObject(request);

                    DateTime nowDate = DateTime.UtcNow;
                    // For example, a stopTime 2500 ms after now leaves timeToGo = 2500, which
                    // becomes the HTTP timeout.
                    int timeToGo = (int)(stopTime - (long)(nowDate - new DateTime(2013, 1, 1)).TotalMilliseconds);

                    string response = string.Empty;
                    if (timeToGo > 0)
                    {
                        response = IssueRequest(
                           requestUri, requestBody,
                           timeToGo);
                    }
                    else
                    {
                        // Thrown only to reach the outer catch, so a passed deadline also returns
                        // null.
                        throw new TimeoutException("ERS ReportError has exceeded time limit");
                    }

                    // A reply without a data object raises an exception here, which the outer
                    // catch also turns into null.
                    ErrorReportingReportErrorResponse responseObject = JsonConvert.DeserializeObject<ErrorReportingReportErrorResponse>(response);

                    logger.Info("Reported Error: " + responseObject.data.errorId);
                    return responseObject.data.errorId;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, String.Format("Failed to report error '{0}' for resource '{1}", errorCode, resourceId));
                return null;
            }
        }

        /// <summary>
        /// Allows reporting an error without waiting for a response.  Note:  If the method is called as part of another background's task, it shouldn't wait for this background task to finish.
        /// </summary>
        public void ReportErrorOnThread(ResourceType resourceType, string resourceId, int relevance, string errorCode)
        {
            // Log context is read on the calling thread before the task starts, since the task
            // body runs on another thread.
            string parentGid = NlogExtensions.GetGid();
            long taskId = NlogExtensions.GetTaskId();
            Task.Factory.StartNew(() =>
            {
                // Opens a log task under the caller's group ID and task ID so the background
                // report can be traced back to its origin.
                logger.BeginTask(LogLevel.Error, errorCode, taskId, 0, null, parentGid);
                // The global timers are set up on the background thread before their alarm value
                // is read as the deadline.
                ApiV1.InitializeGlobalTimers();
                // ReportError catches its own exceptions, so its failures are logged instead of
                // faulting the task; the returned ID is discarded.
                ReportError(resourceType, resourceId, relevance, errorCode, ApiV1.InternalOperationTimeoutAlarm);
                logger.EndTask();
            });
        }

        public string ReportRelation(ResourceType resourceType, string resourceId, string relation, string relationResourceId, long stopTime)
        {
            try
            {
                using (IStatisticsTimer statisticsTimer = PccHandler.Kernel.Get<IStatisticsTimer>())
                {
                    statisticsTimer.Begin("Time|ErrorReportingService|ReportError");

                    // Same flow as ReportError, with a relation body and a relationId in the
                    // reply.
                    string requestUri = "/relation";

                    ErrorReportingReportRelationRequest request = new ErrorReportingReportRelationRequest()
                    {
                        data = new ErrorReportingReportRelationRequestData()
                        {
                            gid = NlogExtensions.GetGid(),
                            service = serviceName,
                            resourceType = GetResourceTypeString(resourceType),
                            resourceId = resourceId,
                            relation = relation,
                            relationResourceId = relationResourceId,
                            time = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.ffff"),
                        }
                    };

                    string requestBody = JsonConvert.SerializeObject(request);

                    DateTime nowDate = DateTime.UtcNow;
                    // Same deadline arithmetic as ReportError: a deadline already passed gives
                    // zero or less and ends in the catch below.
                    int timeToGo = (int)(stopTime - (long)(nowDate - new DateTime(2013, 1, 1)).TotalMilliseconds);

                    string response = string.Empty;
                    if (timeToGo > 0)
                    {
                        response = IssueRequest(
                           requestUri, requestBody,
                           timeToGo);
                    }
                    else
                    {
                        throw new TimeoutException("ERS ReportError has exceeded time limit");
                    }

                    ErrorReportingReportRelationResponse responseObject = JsonConvert.DeserializeObject<ErrorReportingReportRelationResponse>(response);

                    logger.Info("Reported Relation: " + responseObject.data.relationId);
                    return responseObject.data.relationId;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, String.Format("Failed to report relation '{0}' for resource '{1}", relation, resourceId));
                return null;
            }
        }

        /// <summary>
        /// Allows reporting a relation without waiting for a response.  Note:  If the method is called as part of another background's task, it shouldn't wait for this background task to finish.
        /// </summary>
        public void ReportRelationOnThread(ResourceType resourceType, string resourceId, string relation, string relationResourceId)
        {
            string parentGid = NlogExtensions.GetGid();
            // Captured before StartNew for the same reason as in ReportErrorOnThread.
            long parentTaskId = NlogExtensions.GetTaskId();
            Task.Factory.StartNew(() =>
            {
                logger.BeginTask(LogLevel.Info, "ReportRelationOnThread", parentTaskId, 0, null, parentGid);
                ApiV1.InitializeGlobalTimers();
                // The relation ID returned is discarded; the caller gets nothing back and is not
                // made to wait for the task.
                ReportRelation(resourceType, resourceId, relation, relationResourceId, ApiV1.InternalOperationTimeoutAlarm);
                logger.EndTask();
            });
        }

        private string GetResourceTypeString(ResourceType resourceType)
        {
            string resourceTypeString = string.Empty;
            // Any value other than WorkFile, including values not listed here, is sent as
            // "ViewingSession".
            switch (resourceType)
            {
                case ResourceType.ViewingSession:
                    resourceTypeString = "ViewingSession";
                    break;
                case ResourceType.WorkFile:
                    resourceTypeString = "WorkFile";
                    break;
                default:
                    resourceTypeString = "ViewingSession";
                    break;
            }
            return resourceTypeString;
        }
    }

}
