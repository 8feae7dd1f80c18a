/*
 * Declares refreshing, reporting and renderer lookup for the Office conversion service status.
 */
using ServiceHost.HttpHandlers.MiveNia;

namespace Service
{
	interface IOfficeConversionServiceInfo
	{
		void RefreshStatus();
		void GetStatus(PccisInstanceInfoInternal instanceInfo);
		string GetActiveRenderer();
	}
}
