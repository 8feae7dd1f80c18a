using System.ServiceProcess;

namespace PrizmWindowsService
{
    /// <summary>
    /// Hosts one service; ServiceBase.Run blocks until the service stops.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
			{ 
				new PrizmWindowsService() 
			};
            ServiceBase.Run(ServicesToRun);
        }
    }
}
