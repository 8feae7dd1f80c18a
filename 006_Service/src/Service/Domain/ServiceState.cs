/*
 * Holds one settable flag that marks whether the service is unhealthy.
 */
using NLog;
using System.Runtime.CompilerServices;

namespace Service.Domain
{
    internal class ServiceState : IServiceState
    {
        public bool ServiceIsUnhealthy { get; set; }
    }
}
