using System;

namespace Service.Infrastructure
{
    /// <summary>
    /// A set of functions to compute common durations (eg: URL access expiration)
    /// </summary>
    class Duration
    {
        private const int secondsInMinute = 60;
        private const int secondsInHour = 60 * secondsInMinute;
        private const int secondsInDay = 24 * secondsInHour;

        /// <summary>
        /// Format a given amount of seconds into common units.
        /// </summary>
        /// <param name="seconds"></param>
        /// <returns></returns>
        public static string Format(int seconds)
        {
            // Zero and negative values throw.
            if (seconds <= 0)
            {
                throw new ArgumentOutOfRangeException("seconds", "seconds should be a positive number.");
            }

            // Days is the largest unit used for a duration
            if (seconds % secondsInDay == 0)
            {
                return string.Format("{0}d", (seconds / secondsInDay));
            }

            // Checks run from the largest unit down, each reached only when the larger unit
            // doesn't divide evenly: 86400 gives "1d", 90000 gives "25h", 120 gives "2m", and 90
            // gives "90s".
            if (seconds % secondsInHour == 0)
            {
                return string.Format("{0}h", (seconds / secondsInHour));
            }

            if (seconds % secondsInMinute == 0)
            {
                return string.Format("{0}m", (seconds / secondsInMinute));
            }

            return string.Format("{0}s", seconds);
        }
    }
}
