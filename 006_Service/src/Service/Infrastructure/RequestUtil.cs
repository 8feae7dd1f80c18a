/*
 * Supplies outgoing HTTP helpers for internal calls: a bind callback that lets sockets connect
 * only to IPv4 endpoints, and one lazily created HttpClient that bypasses any proxy.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace Service.Infrastructure
{
    static class RequestUtil
    {
        /// <summary>
        /// For an IPv4 remote, binds to any local address with port 0 so the OS picks the port. Any
        /// other address family throws, and that attempt is refused.
        /// </summary>
        public static BindIPEndPoint OnlyAllowIPv4Connections = (ServicePoint ServicePoint, IPEndPoint remoteEndPoint, int retryCount) =>
        {
            if (remoteEndPoint.AddressFamily == AddressFamily.InterNetwork) // ip v4
                return new IPEndPoint(IPAddress.Any, 0);

            throw new InvalidOperationException("Rejecting non-IPv4 connection attempt by the .NET framework");
        };

        private static HttpClient InternalHttpClient { get; set; }

        public static HttpClient GetInternalHttpClient()
        {
            // Created on first use and then reused for every later call.
            return InternalHttpClient ??= CreateInternalHttpClient();
        }

        private static HttpClient CreateInternalHttpClient()
        {
            // The connection cap scales with cores; for example, 8 processors allow 512
            // connections per server.
            return new HttpClient(new HttpClientHandler()
            {
                UseProxy = false,
                MaxConnectionsPerServer = Environment.ProcessorCount * 64,
            });
        }
    }
}
