using System;

namespace Service.Infrastructure
{
    /// <summary>
    /// The ContentType class processes machine names for file extensions.
    /// For example it returns "svg" from "svga", "svgb", and "svg".
    /// </summary>
    internal class ContentType
    {
        /// <summary>
        /// Identifies if the given content type is SVG.
        /// </summary>
        /// <param name="contentType">The content type to test.</param>
        /// <returns>True if one of the SVG content types, else false.</returns>
        public static bool IsSvg(string contentType)
        {
            bool isSvg = false;
            // contentType must not be null. Accepts svg, svga and svgb in any case; keep this list
            // in step with ToBaseContentType.
            if (contentType.Equals("svg", StringComparison.InvariantCultureIgnoreCase))
            {
                isSvg = true;
            }
            else if (contentType.Equals("svga", StringComparison.InvariantCultureIgnoreCase))
            {
                isSvg = true;
            }
            else if (contentType.Equals("svgb", StringComparison.InvariantCultureIgnoreCase))
            {
                isSvg = true;
            }
            return isSvg;
        }


        /// <summary>
        /// Identifies if the given content type a raster.
        /// </summary>
        /// <param name="contentType">The content type to test.</param>
        /// <returns>True if one of the raster content types, else false.</returns>
        public static bool IsRaster(string contentType)
        {
            bool isRaster = false;
            // Only png and jpeg are accepted; "jpg" returns false.
            if (contentType.Equals("png", StringComparison.InvariantCultureIgnoreCase))
            {
                isRaster = true;
            }
            else if (contentType.Equals("jpeg", StringComparison.InvariantCultureIgnoreCase))
            {
                isRaster = true;
            }
            return isRaster;
        }

        /// <summary>
        /// Converts a given file base content type.
        /// </summary>
        /// <param name="contentType">Content type</param>
        /// <returns>Base content type</returns>
        public static string ToBaseContentType(string contentType)
        {
            string contentTypeResult = string.Empty;
            // The match is case-insensitive; for example, "SVGB" gives "svg". Unknown types such
            // as "gif" return an empty string, not null.
            switch (contentType.ToLowerInvariant())
            {
                case "svg":   // Fall into "svga"
                case "svga":  // Fall into "svgb"
                case "svgb":
                    contentTypeResult = "svg";
                    break;
                case "png":
                    contentTypeResult = "png";
                    break;
                case "jpeg":
                    contentTypeResult = "jpeg";
                    break;
            }
            return contentTypeResult;
        }
    }
}
