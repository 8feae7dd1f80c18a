using System.ServiceProcess;

namespace PrizmDemoService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            var ServicesToRun = new ServiceBase[] 
            { 
                new PrizmDemoService() 
            };
            // Run blocks until the services stop and only works when the service manager launches
            // the process.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
