/*
 * ServiceConfigurationsCache caches per-service registration lookups by service name and looks a
 * name up again once its entry is older than the refresh duration. A lock guards only the
 * dictionary. The lookup itself runs outside the lock, so two callers missing the same name at
 * once may both look it up, and the last one to write keeps its entry. The constructor replaces
 * the default durations only with positive configured values.
 */
using NLog;
using MiveNia;
using System;
using System.Collections.Generic;

namespace Service.Domain
{
    internal class ServiceConfigurationsCache : IServiceConfigurationsCache
    {
        private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly Dictionary<string, ServiceRegistrationConfiguration> serviceConfigurationsCache = new Dictionary<string, ServiceRegistrationConfiguration>();
        /// <summary>
        /// Entries older than this are dropped on the next read of that name.
        /// </summary>
        private uint configurationRefreshDurationMs = 30000;    // 30 seconds.
        /// <summary>
        /// Passed to FindService as the lookup timeout.
        /// </summary>
        private uint configurationRetryTimeout = 100000;        // 100 seconds.
        /// <summary>
        /// Registrations are resolved through the registration service on the loopback address.
        /// </summary>
        private readonly RegistrationService regService = new RegistrationService(Logger, "127.0.0.1");
        private readonly object mutex = new object();

        /// <summary>
        /// Constructor takes ApplicationConfig.
        /// </summary>
        public ServiceConfigurationsCache(MiveNia.IApplicationConfig applicationConfig)
        {
            // Zero or negative settings keep the defaults, which also stops a negative value from
            // wrapping around in the uint cast.
            if (applicationConfig.ServiceConfigurationCacheRefreshDuration > 0)
            {
                configurationRefreshDurationMs = (uint)applicationConfig.ServiceConfigurationCacheRefreshDuration;
            }
            if (applicationConfig.InternalOperationTimeout > 0)
            {
                configurationRetryTimeout = (uint)applicationConfig.InternalOperationTimeout;
            }
            Logger.Info("configurationRefreshDurationMs {0}", configurationRefreshDurationMs);
        }

        /// <summary>
        /// Get service configuration from cache.
        /// </summary>
        /// <param name="serviceName">The name of the service.</param>
        /// <returns>ServiceRegistrationConfiguration</returns>
        /// <remarks>
        ///  Get cache configuration for service from cache. 
        /// </remarks>
        public ServiceRegistrationConfiguration GetServiceConfiguration(string serviceName)
        {
            Logger.Debug("Requested `{0}` service cache configuration", serviceName);
            ServiceRegistrationConfiguration retVal;

            // Check if the cache item expired.
            lock (this.mutex)
            {
                if (serviceConfigurationsCache.TryGetValue(serviceName, out retVal))
                {
                    // An entry with no registration information gets age double.MaxValue, so it
                    // always counts as expired and is looked up again. Example: refresh 30000 ms,
                    // timestamp 45 s old, age 45000 > 30000, so the entry is removed.
                    var cacheItemAge = retVal.RegistrationInformation == null
                        ? double.MaxValue
                        : (DateTime.UtcNow - retVal.RegistrationInformation.TimeStamp).TotalMilliseconds;
                    Logger.Debug("`{0}` service cache configuration recycled {1} ms ago", serviceName, cacheItemAge);

                    if (cacheItemAge > configurationRefreshDurationMs)
                    {
                        serviceConfigurationsCache.Remove(serviceName);
                        retVal = null;
                        Logger.Debug("`{0}` service configuration removed from cache", serviceName);
                    }
                }
            }

            // Request the service status and result to cache.
            if (retVal == null)
            {
                // Whatever FindService returns, null included, is wrapped and cached, so a failed
                // lookup is retried on the next read because of the null-age rule above.
                var serviceRegistrationInformation = FindService(serviceName);
                retVal = new ServiceRegistrationConfiguration(serviceName);
                retVal.RegistrationInformation = serviceRegistrationInformation;
                lock (this.mutex)
                {
                    // Another thread may have added this name since the first lock was released;
                    // Add alone would then throw on the duplicate key.
                    serviceConfigurationsCache.Remove(serviceName);
                    serviceConfigurationsCache.Add(serviceName, retVal);
                    Logger.Debug("`{0}` service configuration added to cache", serviceName);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Virtual, so a subclass can replace the registration lookup.
        /// </summary>
        protected virtual ServiceRegistrationInformation FindService(string serviceName)
        {
            return this.regService.FindService(serviceName, configurationRetryTimeout);
        }
    }


}
