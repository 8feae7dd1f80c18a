/*
 * Implements its interface by forwarding license requests to the licensing service held by the
 * injected service locator.
 */
using NLog;
using Service.Domain;
using CommonCode;

namespace MiveNia
{
    internal class PrizmContentConnect : IPrizmContentConnect
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        readonly IServiceLocator serviceLocator;

        public PrizmContentConnect(IServiceLocator serviceLocator)
        {
            this.serviceLocator = serviceLocator;
        }


        public string GetLicense(string version, string initializationVector, int product)
        {
            // Passes all three arguments through unchanged and returns whatever string the
            // licensing service gives. Nothing here checks or caches that string.
            return serviceLocator.PccLicensingService.RequestClientViewerLicense(version, initializationVector, product);
        }
    }
}
