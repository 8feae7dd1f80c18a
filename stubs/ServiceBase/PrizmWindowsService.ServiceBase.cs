// Stands in for the part of the Windows service control manager that Mono's host (mono-service) lacks:
// Mono's ServiceBase.RequestAdditionalTime throws NotImplementedException. This ServiceBase, in the
// service's own namespace, wins name lookup over System.ServiceProcess.ServiceBase and lets that pass;
// on Windows the call goes through unchanged.
namespace PrizmWindowsService
{
    public class ServiceBase : System.ServiceProcess.ServiceBase
    {
        public new void RequestAdditionalTime(int milliseconds)
        {
            try { base.RequestAdditionalTime(milliseconds); }
            catch (System.NotImplementedException) { }
        }
    }
}
