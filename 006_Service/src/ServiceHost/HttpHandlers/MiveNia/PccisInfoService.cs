/*
 * Reports the service status and the list of backend instances, and updates the configured health
 * state as a side effect. The status is "unhealthy" when the service state says so, and "running"
 * otherwise. Each non-null instance record from the repository becomes a "running" entry. The
 * first running report while health still holds its default value marks it Healthy. A non-running
 * report while Healthy marks it Unhealthy and, if configured, sets RetainContext.
 */
using CommonCode;
using NLog;
using MiveNia;
using Service.Domain;
using System.Collections.Generic;
using System.Globalization;

namespace ServiceHost.HttpHandlers.MiveNia
{
	internal class PccisInfoService : IPccisInfoService
	{
		private readonly IPccisInfoRepository pccisInfoRepository;
		private readonly IServiceState serviceState;

		private static Logger logger = LogManager.GetCurrentClassLogger();
		private readonly IApplicationConfig applicationConfig;

		public PccisInfoService(IPccisInfoRepository pccisInfoRepository, IServiceState serviceState, IApplicationConfig applicationConfig)
		{
			this.pccisInfoRepository = pccisInfoRepository;
			this.serviceState = serviceState;
			this.applicationConfig = applicationConfig;
		}

		public PccisInfo GetInfo()
		{
			var info = new PccisInfo();

			if (serviceState.ServiceIsUnhealthy)
            {
				info.serviceStatus = "unhealthy";
			}
			else
            {
				info.serviceStatus = "running";
			}

			var instanceInfoInternalList = pccisInfoRepository.Read();
			InterpretInstanceInfoInternal(instanceInfoInternalList, info);

			// Healthy is set only from the default value, so the start-up message is logged once,
			// not on every call.
			if (info.serviceStatus == "running" && applicationConfig.HealthState == default(HealthStates))
            {
				applicationConfig.HealthState = HealthStates.Healthy;
				logger.Info($"The service and supporting services have successfully started.");
			}

			// This branch fires only on the move out of Healthy. Later unhealthy calls see
			// Unhealthy and do nothing.
			if (info.serviceStatus != "running" && applicationConfig.HealthState == HealthStates.Healthy)
			{
				applicationConfig.HealthState = HealthStates.Unhealthy;
				logger.Info($"The service or a supporting service has become unhealthy.");
				if (applicationConfig.RetainContextOnHealthIssue) applicationConfig.RetainContext = true;
			}

			return info;
		}

		private void InterpretInstanceInfoInternal(IEnumerable<PccisInstanceInfoInternal> instanceInfoInternalList, PccisInfo info)
		{
			// The list is emptied first, so only entries from this read remain.
			info.instances.Clear();

			foreach (var instanceInfoInternal in instanceInfoInternalList)
			{
				// Missing records are skipped with a warning and do not appear in the list.
				if (instanceInfoInternal == null)
				{
					logger.Warn("PCCIS instance info is unavailable.");
					continue;
				}

				var instanceByService = new PccisInstanceInfo();

				// Every listed instance is marked "running"; the per-service status fields of the
				// record are not consulted.
				instanceByService.serviceStatus = "running";
				instanceByService.pccisVersion = instanceInfoInternal.pccisVersion;
				instanceByService.runtimeVersion = instanceInfoInternal.runtimeVersion;
				instanceByService.operatingSystem = instanceInfoInternal.operatingSystem;
				// The round-trip "o" format with invariant culture gives an ISO 8601 string with
				// fractional seconds.
				instanceByService.startTime = instanceInfoInternal.startTime.ToString("o", CultureInfo.InvariantCulture);
				instanceByService.instanceId = instanceInfoInternal.instanceId;

				info.instances.Add(instanceByService);
			}
		}
	}
}
