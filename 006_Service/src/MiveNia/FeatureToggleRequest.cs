using System.Collections.Generic;

namespace MiveNia
{        
    public class CallingService
    {
        public string name { get; set; }            // name of the calling service
        /// <summary>
        /// Defaults to 0; PccConfigurationService fills it with a fixed value rather than a
        /// listening port.
        /// </summary>
        public int port { get; set; }               // port of the calling service
    }

    public class FeatureToggleRequestData
    {
        public CallingService callingService { get; set; }      // calling service
        public Dictionary<string, bool> featureToggles { get; set; }    // service toggles
    }

    public class FeatureToggleRequest
    {
        public FeatureToggleRequestData data { get; set; }
    }
}
