/*
 * Console entry point that raises thread-pool and outgoing-connection limits and starts the
 * Application maintenance. It then parses the command line, loads the config, builds the console
 * logger and WebServer, and serves requests until Ctrl+C. Each incoming request gets a new
 * HttpListenerHandler, which uses the shared wrapper factory. The exit code shows where it
 * stopped: 0 after a normal stop, -1 if serving failed, -2 if setup failed, and -3 for any other
 * exception. Application_End runs on every path.
 */
using System;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Threading;

using HttpServer;
using HttpServer.Domain;
using HttpServer.Infrastructure;

using HttpServerHost.Domain;
using HttpServerHost.Infrastructure;

namespace HttpServerHost
{
    class Program
    {
        IHttpServerConfig config;
        ILogger logger;
        WebServer webServer;
        bool keepRunning = true;

        #region Constructor

        Program(IHttpServerConfig config, ILogger logger, WebServer webServer)
        {
            this.config = config;
            this.logger = logger;
            this.webServer = webServer;
        }

        #endregion
        #region Main
        public int Run()
        {
            // Cancelling the event keeps the process alive, so the loop below can exit and stop
            // the server in order.
            Console.CancelKeyPress += 
                delegate(object sender, ConsoleCancelEventArgs e) 
            {
                e.Cancel = true;

                keepRunning = false;
            };

            webServer.RequestReceived +=
                delegate(object sender, RequestReceivedEventArgs args)
                {
                    try
                    {
                        // Exceptions are caught here so a failing request is only logged and does
                        // not escape the server's event.
                        new HttpListenerHandler(logger, config, PccHttpHandlerWrapperFactory.Instance).ProcessRequest(args.Gid, args.Context);
                    }
                    catch (Exception ex)
                    {
                        logger.Info("HTTP handler, second chance exception occured: {0}", ex.ToString());
                    }
                };

            try
            {
                foreach (string hostUrl in config.HostUrls)
                {
                    logger.Info("Starting HTTP listener: '{0}'...", hostUrl);
                }
                // The worker thread count comes from the config, which defaults to processor count
                // times 64.
                webServer.Start(config.MaxWorkerThreads);
                logger.Info("HTTP listener started.");

                // The flag is polled once a second, so a stop is noticed within about a second of
                // Ctrl+C.
                while (keepRunning)
                {
                    Thread.Sleep(1000);
                }

                webServer.Stop();
                logger.Info("HTTP listener stopped.");

                return 0;
            }
            catch
            {
                // This also catches failures from Stop or the wait loop, and all of them return
                // -1.
                logger.Failure("Failed to start HTTP listener.");

                return -1;
            }
            finally
            {
#pragma warning disable IDE0067
                // Runs on every path, including a failed start, so the server is always disposed.
                webServer.Dispose();
#pragma warning restore IDE0067
                webServer = null;               
            }
        }

        static Program Initialize(ICommandLine cmdLine, string[] args, IHttpServerConfig config)
        {
            try
            {
                cmdLine.Parse(args);

                config.LoadConfig(cmdLine.ConfigPath);

                // Enum.Parse is case-sensitive here, so the log level text must match a
                // ConsoleLogger.Level member exactly. A name that does not match throws, which
                // ends in a null return and exit code -2.
                ConsoleLogger logger = new ConsoleLogger((ConsoleLogger.Level)Enum.Parse(typeof(ConsoleLogger.Level), config.LogLevel));

                WebServer webServer = new WebServer(logger, config.HostUrls);

                return new Program(config, logger, webServer);
            }
            catch(Exception ex)
            {
                // Only the message is printed, and the caller treats null as a setup failure.
                Console.WriteLine(ex.Message);
                return null;
            }
        }
        static int Main(string[] args)
        {
            bool runningOnLinux = false;
            switch (Environment.OSVersion.Platform)
            {
                case PlatformID.Unix:
                case PlatformID.MacOSX:
                case (PlatformID)128:
                    {
                        runningOnLinux = true;
                        break;
                    }
                default:
                    break;
            }
            // Starts from the runtime's count and, on the three platforms below, uses the affinity
            // count only if it is positive.
            int processorCount = Environment.ProcessorCount;

            if (runningOnLinux)
            {
                int processorsCountFromLinuxLib = LinuxNativeMethods.GetNumOfCores();
                if (processorsCountFromLinuxLib > 0)
                {
                    processorCount = processorsCountFromLinuxLib;
                }
            }

            // Sets the minimum worker and I/O threads to 16 per processor; for example, 4
            // processors gives 64 of each.
            System.Threading.ThreadPool.SetMinThreads(processorCount * 16, processorCount * 16);
            // Raises the limit on outgoing connections per endpoint, sends request bodies without
            // waiting for a 100-Continue reply, and turns off the default proxy for WebRequest.
            System.Net.ServicePointManager.DefaultConnectionLimit = 16383;
            System.Net.ServicePointManager.Expect100Continue = false;
            System.Net.WebRequest.DefaultWebProxy = null;

            Application app = new Application();
            try
            {
                // Maintenance starts before the command line is checked, so Application_End in the
                // finally block always has a started application to close.
                app.Application_Start();

                Program pcServer = Initialize(CommandLine.Instance, args, ApplicationConfig.Instance);
                if (pcServer != null)
                {
                    return pcServer.Run();
                }

                return -2;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Unhandled exception: {0}", ex.ToString());

                return -3;
            }
            finally
            {
                app.Application_End();
            }
        }
        #endregion

        #region Native Methods
        static class LinuxNativeMethods
        {
            [DllImport("libc.so.6", EntryPoint = "sched_getaffinity")]
            public static extern int sched_getaffinity(int pid, IntPtr maskSize, ref ulong mask);
            /// <summary>
            /// Asks the OS for the calling process's CPU affinity mask, where pid 0 means the
            /// caller, as one 64-bit word of 8 bytes, and counts its set bits. For example, a mask
            /// of 0b1011 gives 3. If the call fails it returns 0, and the caller then keeps
            /// Environment.ProcessorCount.
            /// </summary>
            public static int GetNumOfCores()
            {
                const int numLogicalCoresToSupport = 64;
                ulong res = 0;
                // getting bit mask of supported proccessors in the machine
                if (sched_getaffinity(0, new IntPtr(numLogicalCoresToSupport / 8), ref res) == 0)
                {
                    int numOfProcessors = 0;
                    for (int i = 0; i < numLogicalCoresToSupport; i++)
                    {
                        if ((res & (1UL << i)) != 0)
                            ++numOfProcessors;
                    }
                    return numOfProcessors;
                }
                return 0;
            }
        }

        #endregion
    }
}
