/*
 * Adds synchronous HttpClient send and content-read helpers, an HttpRequestError classification
 * for HttpRequestException, and a static RandomNumberGenerator.GetInt32. The helpers block with
 * GetAwaiter().GetResult(), so a failure surfaces as the task's own exception, not an
 * AggregateException. The classification walks the inner-exception chain, and GetInt32 draws bytes
 * from a new generator on each call.
 */
using System.IO;
using System.Net.Sockets;
using System.Threading;

// The .NET (Core) members the 006 files call that .NET Framework 4.8 lacks, over their 4.8 equivalents.
namespace System.Net.Http
{
    enum HttpRequestError
    {
        Unknown,
        ConnectionError,
    }

    static class Net48HttpExtensions
    {
        public static HttpResponseMessage Send(this HttpClient client, HttpRequestMessage request, CancellationToken cancellationToken)
        {
            return client.SendAsync(request, cancellationToken).GetAwaiter().GetResult();
        }

        public static HttpResponseMessage Send(this HttpClient client, HttpRequestMessage request, HttpCompletionOption completionOption, CancellationToken cancellationToken)
        {
            return client.SendAsync(request, completionOption, cancellationToken).GetAwaiter().GetResult();
        }

        public static Stream ReadAsStream(this HttpContent content)
        {
            return content.ReadAsStreamAsync().GetAwaiter().GetResult();
        }

        extension(HttpRequestException exception)
        {
            // A connection that could not be made (the request was not sent).
            public HttpRequestError HttpRequestError
            {
                get
                {
                    // Walks every nested inner exception, so a socket or connect failure wrapped
                    // at any depth counts, and the first match wins.
                    for (Exception e = exception.InnerException; e != null; e = e.InnerException)
                    {
                        if (e is SocketException)
                            return HttpRequestError.ConnectionError;
                        if (e is WebException we && (we.Status == WebExceptionStatus.ConnectFailure || we.Status == WebExceptionStatus.NameResolutionFailure))
                            return HttpRequestError.ConnectionError;
                    }
                    // A chain with neither kind, including one with no inner exception at all,
                    // gives Unknown.
                    return HttpRequestError.Unknown;
                }
            }
        }
    }
}

namespace System.Security.Cryptography
{
    static class Net48RandomNumberGeneratorExtensions
    {
        extension(RandomNumberGenerator)
        {
            // A uniformly random integer in [fromInclusive, toExclusive).
            public static int GetInt32(int fromInclusive, int toExclusive)
            {
                // The unsigned difference is the count of possible results; e.g. [10, 16) gives 6.
                uint range = (uint)(toExclusive - fromInclusive);
                // limit is the largest multiple of range not above uint.MaxValue; for range 6,
                // 4294967295 % 6 = 3, so limit is 4294967292.
                uint limit = uint.MaxValue - uint.MaxValue % range;
                var bytes = new byte[4];
                using (var rng = RandomNumberGenerator.Create())
                {
                    uint value;
                    do
                    {
                        rng.GetBytes(bytes);
                        value = BitConverter.ToUInt32(bytes, 0);
                    } while (value >= limit);
                    return (int)(fromInclusive + value % range);
                }
            }
        }
    }
}
