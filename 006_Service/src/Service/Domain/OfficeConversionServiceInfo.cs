/*
 * Caches the state of an Office conversion service by asking it for its server status.
 * RefreshStatus records "unavailable" when the connection is refused and "error" on other request
 * failures. Otherwise it stores the reported status, version and active renderer and marks them
 * known. GetStatus copies the cached status into an instance-info object and adds the version once
 * it is known. GetActiveRenderer refreshes on demand and throws an HTTP 580 end-user error if the
 * properties are still unknown. One lock guards all fields; because C# locks are re-entrant, the
 * nested locking does not deadlock.
 */
using Newtonsoft.Json;
using NLog;
using MiveNia;
using ServiceHost.HttpHandlers.MiveNia;
using System;
using System.Net;
using System.Net.Sockets;
using Service.Domain;

namespace Service.Domain
{
	class OfficeConversionServiceInfo : IOfficeConversionServiceInfo
	{
		private static Logger logger = LogManager.GetCurrentClassLogger();
		private readonly IPccOfficeConversionService pccOfficeConversionService;
		private bool propertiesAreKnown = false;
		private string ocsVersion = null;
		private string activeRenderer = null;

		private object mutex = new object();
		private string serviceStatus = "unknown";

		public OfficeConversionServiceInfo(IPccOfficeConversionService pccOfficeConversionService)
		{
			this.pccOfficeConversionService = pccOfficeConversionService;
		}

		public void RefreshStatus()
		{
			string r_context;
			try
			{
				r_context = pccOfficeConversionService.RequestServerStatus();
			}
			catch (WebException ex)
			{
				var socketException = ex.InnerException as SocketException;
				// Socket error 10061 is connection refused, meaning nothing is listening at the
				// service address.
				if (socketException != null && socketException.ErrorCode == 10061)
				{
					SetStatus("unavailable");
				}
				else
				{
					SetStatus("error");
				}

				// Failures leave propertiesAreKnown as it was, so a version read earlier is still
				// reported.
				return;
			}
			catch (Exception)
			{
				SetStatus("error");
				return;
			}
			// A malformed reply is not caught here and propagates to the caller.
			var data = JsonConvert.DeserializeObject<OfficeConversionInfoResponse>(r_context);

			lock (mutex)
			{
				// "running" is immediately replaced by the status the service reports; holding the
				// lock keeps readers from seeing the pair half-applied.
				SetStatus("running");
				SetInfoData(data.data);
			}
		}

		public void GetStatus(PccisInstanceInfoInternal instanceInfo)
		{
			lock (mutex)
			{
				instanceInfo.officeConversionServiceStatus = serviceStatus;
				if (propertiesAreKnown)
				{
					instanceInfo.officeConversionServiceVersion = ocsVersion;
				}
			}
		}

		public string GetActiveRenderer()
		{
			lock (mutex)
			{
				if (!propertiesAreKnown)
				{
					// The network request runs while the lock is held, so concurrent readers wait
					// for it.
					RefreshStatus();
				}
				if (!propertiesAreKnown)
				{
					throw new EndUserException
					{
						HttpStatus = 580, ErrorCode = "InternalError"
					};
				}

				return activeRenderer;
			}
		}

		private void SetStatus(string status)
		{
			lock (mutex)
			{
				serviceStatus = status;
			}
		}

		private void SetInfoData(OfficeConversionInfoResponseData data)
		{
			lock (mutex)
			{
				serviceStatus = data.serviceStatus;
				ocsVersion = data.ocsVersion;
				activeRenderer = data.activeRenderer;
				propertiesAreKnown = true;
			}
		}
	}
}
