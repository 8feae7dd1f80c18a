/*
 * Internal record of one backend instance: versions, operating system, start and last-heartbeat
 * times, instance ID, license status, and a status and version for each dependent service.
 * PccisInfoService copies only the versions, operating system, start time and instance ID.
 */
using System;

namespace ServiceHost.HttpHandlers.MiveNia
{
	internal class PccisInstanceInfoInternal
	{
		public string pccisVersion;
		public string runtimeVersion;
		public string operatingSystem;
		public DateTime startTime;
		public DateTime lastHeartbeat;
		public string instanceId;
		public string licenseStatus;
		public string rasterConversionServiceStatus;
		public string rasterConversionServiceVersion;
		public string pdfConversionServiceStatus;
		public string pdfConversionServiceVersion;
		public string vectorConversionServiceStatus;
		public string vectorConversionServiceVersion;
		public string workFileServiceStatus;
		public string workFileServiceVersion;
		public string redactionServiceStatus;
		public string redactionServiceVersion;
		public string officeConversionServiceStatus;
		public string officeConversionServiceVersion;
		public string htmlConversionServiceStatus;
		public string htmlConversionServiceVersion;
		public string pdfProcessingServiceStatus;
		public string pdfProcessingServiceVersion;
	}
}
