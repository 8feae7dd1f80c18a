/*
 * Decides whether a sampled metric is sent, using one Random per thread that is created on first
 * use and seeded from a new GUID's hash.
 */
using System;

namespace StatsdClient
{
    public class RandomGenerator : IRandomGenerator
    {
        [ThreadStatic]
        private static Random _random;

        /// <summary>
        /// ThreadStatic fields skip initializers on other threads, so the instance is created
        /// lazily here on each thread.
        /// </summary>
        private static Random Random => _random ?? (_random = new Random(Guid.NewGuid().GetHashCode()));

        public bool ShouldSend(double sampleRate)
        {
            // NextDouble is in [0, 1), so a rate of 1.0 always sends, 0 never sends, and 0.25
            // sends about a quarter of the time.
            return Random.NextDouble() < sampleRate;
        }
    }
}
