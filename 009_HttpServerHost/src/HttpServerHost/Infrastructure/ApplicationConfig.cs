/*
 * Loads host settings from a JSON file into plain classes whose property names match the JSON
 * keys, then fills every missing value with a built-in default. Through IHttpServerConfig it
 * exposes listener URLs, URL length limit, execution timeout, worker thread count and log level.
 * Callers must run LoadConfig before reading any property, because only LoadConfig creates
 * HostConfig. If the file is missing or cannot be read or parsed, all settings fall back to the
 * defaults rather than raising an error.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Newtonsoft.Json;

namespace HttpServerHost.Infrastructure
{
    public class HttpService
    {
        /// <summary>
        /// Nullable fields tell a key missing from the JSON apart from a value given in it, so the
        /// defaults step can fill only what is absent.
        /// </summary>
        public string[] hostNames { get; set; }
        public int? port { get; set; }
    }
    public class HttpRuntime
    {
        public int? maxUrlLength { get; set; }
        public int? executionTimeout { get; set; }
        public int? maxWorkerThreads { get; set; }
        public string logLevel { get; set; }
    }
    public class HostConfig
    {
        public HttpService httpService { get; set; }
        public HttpRuntime httpRuntime { get; set; }
    }
    public class ApplicationConfig : HttpServer.Infrastructure.IHttpServerConfig
    {
        const string localIp = "127.0.0.1";
        const int defaultPort = 19000;
        const int defaultMaxUrlLength = 500;
        const int defaultExecutionTimeout = 260;
        string[] defaultHostNames = { localIp };
        /// <summary>
        /// This is worked out once per instance from the machine's processor count; with 8
        /// processors it gives 512.
        /// </summary>
        int defaultMaxWorkerThreads = Environment.ProcessorCount * 64;
        const string defaultLogLevel = "Info";

        static ApplicationConfig applicationConfig;
        
        public static ApplicationConfig Instance
        {
            get
            {
               
                // The single instance is created lazily on first access.
                if (applicationConfig == null)
                {
                    applicationConfig = new ApplicationConfig();
                }

                return applicationConfig;
            }
        }

        public void LoadConfig(string configPath)
        {
            // A relative path is resolved against the application's base directory, not the
            // current working directory; for example, "host.json" becomes BaseDirectory plus
            // "host.json".
            if (!Path.IsPathRooted(configPath))
            {
                configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, configPath);
            }

            try
            {
                Console.WriteLine("Loading configuration settings from '{0}'.", configPath);

                string jsonText = File.ReadAllText(configPath);

                // If the JSON text is the literal null, Json.NET returns null, and the defaults
                // step then builds a full object.
                HostConfig = JsonConvert.DeserializeObject<HostConfig>(jsonText);

                SetConfigDefaultsIfNecessary();

                Console.WriteLine("Loaded configuration settings.");
            }
            catch (Exception e)
            {
                // The error is written to the console and not rethrown, so a bad file still leaves
                // a working set of defaults.
                Console.WriteLine("Failed to load configuration settings, ex: '{0}'.", e);

                // Partial results are thrown away, so a failure always gives pure defaults.
                HostConfig = null;

                SetConfigDefaultsIfNecessary();

                Console.WriteLine("Loaded default configuration settings.");
            }
        }
        HostConfig HostConfig { get; set; }

        public List<string> HostUrls
        {
            get
            {
                List<string> hostUrls = new List<string>();

                switch (Environment.OSVersion.Platform)
                {
                    // for Http.Sys to accept HTTP connections on all available IP addresses, 
                    // specify 'http://*:port/' for the URL namespace; 
                    // for more information about URL namespaces used by Http.Sys, see https://msdn.microsoft.com/en-us/library/system.net.httplistener.aspx
                    case PlatformID.Unix:
                    case PlatformID.MacOSX:
                    case (PlatformID)128:
                        {
                            hostUrls.Add(String.Format("http://{0}:{1}/", "*", HostConfig.httpService.port));
                            break;
                        }
                    default:
                        {
                            foreach (string hostName in HostConfig.httpService.hostNames)
                            {
                                hostUrls.Add(String.Format("http://{0}:{1}/", hostName, HostConfig.httpService.port));
                            }
                            break;
                        }
                }

                return hostUrls;
            }
        }
        public int MaxUrlLength
        {
            // The cast depends on SetConfigDefaultsIfNecessary having filled in maxUrlLength; the
            // same holds for the other int properties below.
            get { return (int)HostConfig.httpRuntime.maxUrlLength; }
        }
        public int ExecutionTimeout
        {
            get { return (int)HostConfig.httpRuntime.executionTimeout; }
        }
        public int MaxWorkerThreads
        {
            get { return (int)HostConfig.httpRuntime.maxWorkerThreads; }
        }
        public string LogLevel
        {
            get { return HostConfig.httpRuntime.logLevel; }
        }
        /// <summary>
        /// Checks each level from the top down, so a nested default is never written into a null
        /// parent. After this runs, every field is non-null.
        /// </summary>
        void SetConfigDefaultsIfNecessary()
        {
            if (HostConfig == null)
            {
                HostConfig = new HostConfig();
            }
            if (HostConfig.httpService == null)
            {
                HostConfig.httpService = new HttpService();
            }
            // An empty array is also replaced, so at least one host name always exists for
            // building URLs.
            if (HostConfig.httpService.hostNames == null || HostConfig.httpService.hostNames.Length == 0)
            {
                HostConfig.httpService.hostNames = defaultHostNames;
            }
            if (HostConfig.httpService.port == null)
            {
                HostConfig.httpService.port = defaultPort;
            }
            if (HostConfig.httpRuntime == null)
            {
                HostConfig.httpRuntime = new HttpRuntime();
            }
            if (HostConfig.httpRuntime.maxUrlLength == null)
            {
                HostConfig.httpRuntime.maxUrlLength = defaultMaxUrlLength;
            }
            if (HostConfig.httpRuntime.executionTimeout == null)
            {
                HostConfig.httpRuntime.executionTimeout = defaultExecutionTimeout;
            }
            if (HostConfig.httpRuntime.maxWorkerThreads == null)
            {
                HostConfig.httpRuntime.maxWorkerThreads = defaultMaxWorkerThreads;
            }
            // An empty string also counts as missing, so LogLevel always has a name to parse.
            if (string.IsNullOrEmpty(HostConfig.httpRuntime.logLevel))
            {
                HostConfig.httpRuntime.logLevel = defaultLogLevel;
            }
        }
    }
}
