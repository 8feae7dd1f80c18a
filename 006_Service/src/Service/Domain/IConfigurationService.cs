/*
 * Answers feature-toggle queries by asking the configuration server once per feature name and
 * caching the answer for the life of the object. Lookups take a lock. The first query for a name
 * therefore makes its server call while other callers wait.
 */
using Newtonsoft.Json;
using NLog;
using MiveNia;
using System;
using System.Collections.Generic;

namespace Service.Domain
{
    public class ChildServiceInfo
    {
        public String name;
        public String version;
        public String serviceStatus;
    }

    internal class ConfigurationService :
        IConfigurationService
    {
        private readonly IPccConfigurationService pccConfigurationService;
        private Object mutex = new Object();

        static Logger logger = LogManager.GetCurrentClassLogger();

        private Dictionary<String, Boolean> featureToggles = new Dictionary<String, Boolean>();

        public ConfigurationService(IPccConfigurationService pccConfigurationService)
        {
            this.pccConfigurationService = pccConfigurationService;
        }

        /// <summary>
        /// Whatever the first lookup returns is stored, including the false given on a failure, so
        /// a name is never fetched again.
        /// </summary>
        public Boolean IsFeatureEnabled(String featureName)
        {
            lock (mutex)
            {
                if (!featureToggles.ContainsKey(featureName))
                {
                    featureToggles[featureName] = this.GetFeatureToggle(featureName);
                }

                return featureToggles[featureName];
            }
        }

        /// <summary>
        /// Sends the name with a default of false and reads that same name back from the response's
        /// featureToggles map. Any exception is logged and turns into false: a failed call, bad
        /// JSON, a null data object or a missing key.
        /// </summary>
        private Boolean GetFeatureToggle(String featureName)
        {
            // Set the product default value (if we can't get the real value from the server)            
            var toggles = new Dictionary<string, bool> { { featureName, false } };

            try
            {
                String jsonData = this.pccConfigurationService.GetFeatureToggles(toggles);
                FeatureToggleResponse featureToggleResponse = JsonConvert.DeserializeObject<FeatureToggleResponse>(jsonData);

                return featureToggleResponse.data.featureToggles[featureName];
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to get configuration information from Configuration Server");
            }

            // Return the default value on an error
            return false;
        }
    }
}
