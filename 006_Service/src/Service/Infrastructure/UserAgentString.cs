/*
 * Chooses which SVG variant name to serve from a browser's user-agent string. An empty agent, IE
 * 11+ and other browsers get "svgb". IE 8 or older gets an empty string. IE 9 gets "svga" and IE
 * 10 gets "svg". Desktop Safari 9 on macOS also gets "svga".
 */
using System;
using System.Text.RegularExpressions;

namespace Service.Infrastructure
{
    class UserAgentString
    {
        /// <summary>
        /// Captures the whole-number part after "MSIE"; for example, "MSIE 9.0" gives version "9".
        /// </summary>
        private static Regex ieUserAgentRegex = new Regex(@"MSIE (?<version>\d+)");

        private static Regex macSafari9UserAgentRegex = new Regex(@"Mac OS X.*?Version/9.*?Safari", RegexOptions.IgnoreCase);

        public static String GetPreferredSvg(String userAgent)
        {
            String preferredSvg = "svgb"; // Default value

            if (String.IsNullOrEmpty(userAgent))
            {
                return preferredSvg;
            }

            // Pick up IE 8, 9 or 10
            Match ieMatch = ieUserAgentRegex.Match(userAgent);
            if (ieMatch.Success)
            {
                Int32 majorVersion = 0;
                // If parsing fails, majorVersion stays 0 and the agent is treated as IE 8 or
                // older.
                Int32.TryParse(ieMatch.Groups["version"].Value, out majorVersion);

                if (majorVersion <= 8)
                {
                    return String.Empty;
                }

                if (majorVersion == 9)
                {
                    return "svga";
                }

                if (majorVersion == 10)
                {
                    return "svg";
                }
            }

            // Pick up Safari 9 on mac, and use static
            Match macSafariMatch = macSafari9UserAgentRegex.Match(userAgent);
            // The mobile check keeps iOS agents that also match the Mac pattern on the default.
            if (macSafariMatch.Success && !IsMobile(userAgent))
            {
                return "svga";
            }

            return preferredSvg;
        }

        /// <summary>
        /// Lower-casing makes this a case-insensitive substring test. A null agent throws here,
        /// which is why GetPreferredSvg checks for empty input first.
        /// </summary>
        public static Boolean IsMobile(String userAgent)
        {
            String agent = userAgent.ToLower();

            if (agent.Contains("android") ||
                agent.Contains("iphone") ||
                agent.Contains("ipad") ||
                agent.Contains("ipod") ||
                agent.Contains("iemobile"))
            {
                return true;
            }

            return false;
        }
    }
}
