using System;
using System.Collections.Generic;
using System.Text;
using Ninject;

namespace Service.Infrastructure
{
    static class ViewingSessionPropertiesExtensions
    {
        /// <summary>
        /// Builds a name that changes whenever any of the included rendering options change, for
        /// example "ol1_rr150_acff_png_acff_svg".
        /// </summary>
        public static string GetUniqueName(this ViewingSessionProperties viewingSessionProperties)
        {
            // Since we don't pass ClientFolder and ClientTaskId from our JS, when we use HTTP get requests, 
            // enabling caching for multi-page files was not possible. Hence we create a key using view session properties, 
            // with which the intermediate file path is formed
            if (viewingSessionProperties == null)
            {
                return "";
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("ol{0}", viewingSessionProperties.render.flash.optimizationLevel);
            sb.AppendFormat("_rr{0}", viewingSessionProperties.render.html5.rasterResolution);
            if (viewingSessionProperties.password != null)
            {
                // Base64 can contain '/', which is swapped for '!' so the name can be used in a
                // file path.
                sb.AppendFormat("_pw{0}", Convert.ToBase64String(Encoding.UTF8.GetBytes(viewingSessionProperties.password)).Replace('/', '!'));
            }
            if (viewingSessionProperties.render.html5.vectorTolerance != null)
            {
                sb.AppendFormat("_vt{0}", viewingSessionProperties.render.html5.vectorTolerance);
            }
            if (viewingSessionProperties.render.html5.timeZone != null)
            {
                // Time zone names such as "America/New_York" contain '/', which becomes
                // "America!New_York".
                sb.AppendFormat("_tz{0}", viewingSessionProperties.render.html5.timeZone.Replace('/', '!'));
            }
            if (viewingSessionProperties.render.html5.svgMaxImageSize != null)
            {
                sb.AppendFormat("_mis{0}", viewingSessionProperties.render.html5.svgMaxImageSize);
            }

            //Sorting the properties so that we get the same unique name for properties
            var svgMimeTypesSortedSet = new SortedSet<string>();

            foreach(var property in viewingSessionProperties.allowedClientFileFormats)
            {
                svgMimeTypesSortedSet.Add(property);
            }

            foreach (var property in svgMimeTypesSortedSet)
            {
                sb.AppendFormat("_acff_{0}", property);
            }

            return sb.ToString();
        }
    }
}
