/*
 * Looks up a healthy instance of a named service through a Consul HTTP registry and returns its
 * address, port, name, id and tags. The constructor fixes the registry host and port, reading the
 * port from an environment variable when none is passed. FindService builds the health query,
 * sends it through IssueRequest, and hands the reply body to FirstValidService, which deserializes
 * the entries and picks the first one. Connection failures and empty answers are retried every 300
 * ms until the optional time limit runs out.
 */
using CommonCode;
using NLog;
using Service.Infrastructure;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MiveNia
{
    internal class RegistrationService
    {
        private string serviceAddress = "127.0.0.1";
        /// <summary>
        /// The registry port. Zero is replaced in the constructor by the value of
        /// DRARIVAN_SERVICE_REGISTRY_PORT.
        /// </summary>
        private int servicePort;
        private Logger logger;
        

        /// <summary>
        /// Stores the address exactly as given. Only when the port is zero does it resolve the port
        /// from the environment, and both a missing and an unparsable variable throw, so
        /// construction fails rather than leaving the port unset.
        /// </summary>
        public RegistrationService(Logger logger, string address, int port = 0)
        {
            serviceAddress = address;
            servicePort = port;
            this.logger = logger;

            
            // Only zero triggers the environment lookup; any other value passed in, including a
            // negative one, is kept as is.
            if (servicePort == 0 )
            {
                string defaultPortString = Environment.GetEnvironmentVariable("DRARIVAN_SERVICE_REGISTRY_PORT");
                // A missing variable is fatal. The name of every environment variable, not its
                // value, is logged at error level before the exception is thrown.
                if (defaultPortString == null )
                {
                    string msg = "RegistrationService: DRARIVAN_SERVICE_REGISTRY_PORT not in environment variables";
                    logger.Error(msg);
                    foreach ( System.Collections.DictionaryEntry entry in  System.Environment.GetEnvironmentVariables() )
                    {
                        logger.Error($"RegistrationService:  EnvVar  {entry.Key}");
                    }
                    throw new Exception(msg);
                }

                try
                {
                    // Convert.ToInt32 throws on non-numeric or empty text and on values beyond int
                    // range, and the catch wraps that in a new exception that keeps the cause as
                    // its inner exception. For example, "8500" gives 8500, while "85a0" throws.
                    servicePort = Convert.ToInt32(defaultPortString);
                }
                catch ( Exception ex )
                {
                    string msg = "RegistrationService:  DRARIVAN_SERVICE_REGISTRY_PORT not in environment variables";
                    logger.Error(msg);
                    throw new Exception(msg, ex);
                }
            }
        }
        
        /// <summary>
        /// Determine where a service is so an http request can be routed to it.
        /// </summary>
        /// <param name="maxTimeOutMs">Determines the amout of time a call should spend spinning
        /// looking for a service. Default is infinite wait.</param>
        /// <returns>Consul service registry information.</returns>
        public ServiceRegistrationInformation FindService(string serviceName, uint maxTimeOutMs = 0)
        {
            // Returns the first healthy instance, or null once a non-zero maxTimeOutMs has passed
            // with none found. With zero, the loop ends only with a result or an exception.
            ServiceRegistrationInformation service = null;

            // A single stopwatch spans the whole search, across all retries, and the limit is
            // checked against it.
            Stopwatch sw = new Stopwatch();
            sw.Reset();
            sw.Start();

            do
            {
                string body = null;
                HttpStatusCode status = HttpStatusCode.NotFound;
                // The URL is rebuilt on every pass from the registry host and port. The passing
                // query flag asks the Consul health endpoint only for instances whose health
                // checks pass.
                string uriString = "http://" + serviceAddress + ":" + servicePort
                    + "/v1/health/service/" + serviceName + "?passing";
                
                // Only a connection-level HttpRequestException is retried. A non-OK status raises
                // a plain Exception, which the last catch rethrows, so it ends the search at once.
                try
                {
                    logger.Info($"Registration Service lookup @ {uriString}");
                    // A timeout of 0 makes IssueRequest fall back to its 100 second limit.
                    body = IssueRequest("GET", uriString, 0, out status);
                    
                    // This only gets triggered in cases where throwing an exception isn't triggered by search
                    if (status != HttpStatusCode.OK)
                        throw new System.Exception($"Registration Service reponded with a status code of {status.ToString()} for URI {uriString}");
                }
                catch (HttpRequestException ex)
                {
                    // With a limit set, a connection failure seen after the limit has passed
                    // throws. With no limit, such failures are retried indefinitely.
                    if (ex.HttpRequestError == HttpRequestError.ConnectionError)
                    {
                        // We want to retry this call as we may be starting one of the pieces that is 
                        // required for the PDF examiner to start up - keep hitting until we've waited
                        // maxTimeOutMs milliseconds to find the service to the end of the timeout.
                        if (maxTimeOutMs > 0 && sw.ElapsedMilliseconds > maxTimeOutMs)
                            throw new Exception("Timed out to contact registration-service", ex);
                        // continue jumps to the while condition. If this 300 ms sleep carries the
                        // elapsed time past the limit, the method returns null instead of
                        // throwing.
                        Thread.Sleep(300);
                        continue;
                    }
                    // Unexpected error...
                    throw;
                }
                catch (TaskCanceledException ex)
                {
                    // A cancelled request, such as IssueRequest's token expiring after 100
                    // seconds, is not retried and is reported as a timeout.
                    throw new Exception("Timed out to contact registration-service", ex);
                }
                catch (Exception)
                {
                    throw;                    
                }

                // An empty array means the registry answered but has no healthy instance yet, so
                // the loop sleeps and asks again.
                service = FirstValidService(body);
                if( service != null )
                    return service;
                
                Thread.Sleep(300);
            } while (maxTimeOutMs == 0 || sw.ElapsedMilliseconds < maxTimeOutMs);

            return null;
        }

        
        /// <summary>
        /// Takes the first entry of the array. No test is applied beyond the array being non-empty,
        /// so the order the registry returns decides which instance is used.
        /// </summary>
        private ServiceRegistrationInformation FirstValidService(string responseBody)
        {
            // NullValueHandling.Ignore stops a JSON null from overwriting a field. So when the
            // reply has Tags set to null, Tags keeps the empty array from the ConsulServiceInfo
            // constructor, and the list copy below does not receive null.
            ConsulHealthCheckResponse[] candidateServices 
                = Newtonsoft.Json.JsonConvert.DeserializeObject<ConsulHealthCheckResponse[]>(responseBody,
                    new Newtonsoft.Json.JsonSerializerSettings()
                    {
                        DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore,
                        NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore
                    });

            if (candidateServices.Length == 0)
                return null;

            // Tags are copied into a new list here and copied again by the constructor, so the
            // returned object shares no list with the parsed reply.
            var service = new ServiceRegistrationInformation(candidateServices[0].Service.Address,
                candidateServices[0].Service.Port, candidateServices[0].Service.Service,
                candidateServices[0].Service.ID, new List<string>(candidateServices[0].Service.Tags));

            return service;
        }

        /// <summary>
        /// Sends the request synchronously and returns the body read as UTF-8, with the status code
        /// in the out parameter. A non-success status is returned, not thrown.
        /// </summary>
        private string IssueRequest(string httpMethod, string uriString, int timeoutMilliseconds, out HttpStatusCode status)
        {
            logger.BeginRequest("GET" ,uriString, servicePort, nameof(RegistrationService));
            string responseBody = null;

            // Zero or negative means 100 * 1000 ms, that is 100 seconds. FindService always passes
            // 0.
            if (timeoutMilliseconds <= 0)
                timeoutMilliseconds = 100 * 1000;

            using (var httpRequestMessage = new HttpRequestMessage(new HttpMethod(httpMethod), uriString))
            {
                // The token source cancels the Send call once timeoutMilliseconds have passed. The
                // cancellation surfaces as an exception that FindService does not retry.
                using (CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(timeoutMilliseconds)))
                using (var response = RequestUtil.GetInternalHttpClient().Send(httpRequestMessage, cts.Token))
                {
                    using (StreamReader reader = new StreamReader(response.Content.ReadAsStream(), Encoding.UTF8))
                    {
                        responseBody = reader.ReadToEnd();
                        logger.EndRequest(responseBody);
                    }

                    status = response.StatusCode;
                }
            }
            return responseBody;
        }
    }
    
    /// <summary>
    /// One registry entry as handed to callers. Its properties are set only by its constructors,
    /// and TimeStamp records the UTC time this object was created, not the time of the registry
    /// reply.
    /// </summary>
    public class ServiceRegistrationInformation
    {
        /// <summary>
        /// Yields blank strings, port 0 and an empty tag list, so no property starts out null.
        /// </summary>
        public ServiceRegistrationInformation()
        {
            Address = "";
            Port = 0;
            Name = "";
            ID   = "";
            Tags = new List<string>();
            TimeStamp = DateTime.UtcNow;
        }

        public ServiceRegistrationInformation(string address, int port, string name, string id, List<string> tags)
        {
            Address = address;
            Port = port;
            Name = name;
            ID   = id;
            // Copies the tags, so later edits to the caller's list do not reach this object. A
            // null tags argument makes the List constructor throw.
            Tags = new List<string>(tags);
            TimeStamp = DateTime.UtcNow;
        }
        
        public string Address { get; private set; }
        public int Port { get; private set; }
        public string Name { get; private set; }
        public string ID { get; private set; }
        public List<string> Tags { get; private set; }
        public DateTime TimeStamp { get; private set; }

        /// <summary>
        /// Provide the higher level consumer the ability to print out
        /// valuable details.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // For example, Name svc, ID svc-1, Address hostA and Port 8080 print as svc(svc-1)
            // hostA:8080.
            return $"{Name}({ID}) {Address}:{Port}";
        }
    }

    /// <summary>
    /// One element of the health endpoint's JSON array: the node, the service instance and its
    /// checks. Checks starts as an empty array, so a reply without checks leaves it non-null.
    /// </summary>
    public class ConsulHealthCheckResponse
    {
        public ConsulNodeInfo Node;
        public ConsulServiceInfo Service;
        public ConsulChecks[] Checks;

        public ConsulHealthCheckResponse()
        {
            Checks = new ConsulChecks[0];
        }
    }

    public class ConsulNodeInfo
    {
        public string Node;
        public string Address;
        public int CreateIndex;
        public int ModifyIndex;
    }
    /// <summary>
    /// FirstValidService reads only Address, Port, Service, ID and Tags from this class. Newtonsoft
    /// fills these public fields the same way it fills properties.
    /// </summary>
    public class ConsulServiceInfo
    {
        public string ID;
        public string Service;
        public string[] Tags;
        public string Address;
        public int Port;
        public bool EnableTagOverride;
        public int CreateIndex;
        public int ModifyIndex;

        public ConsulServiceInfo()
        {
            // Starts empty so FirstValidService can copy Tags even when the reply omits them or
            // sends null.
            Tags = new string[0];
        }
    }

    /// <summary>
    /// The status, notes and output of one health check on the instance. FirstValidService does not
    /// read them.
    /// </summary>
    public class ConsulChecks
    {
        public string Node;
        public string CheckID;
        public string Name;
        public string Status;
        public string Notes;
        public string Output;
        public string ServiceID;
        public string ServiceName;
        public int    CreateIndex;
        public int    ModifyIndex;
    }

    
}
