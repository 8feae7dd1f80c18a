using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace CommonCode
{
    public static class JObjectExtensions
    {
        /// <summary>
        /// Replaces, at any depth, the values of the properties named in keys (any case) with mask.
        /// </summary>
        public static void FilterKeys(this JObject obj, string[] keys, string mask)
        {
            // Both ToList calls take a snapshot before any value is replaced, so the replacements
            // cannot disturb the walk. A matched object or array value is replaced whole. For
            // example, with mask "***" the input {"a":{"Password":1}} becomes
            // {"a":{"Password":"***"}}.
            foreach (var o in obj.DescendantsAndSelf().OfType<JObject>().ToList())
                foreach (var property in o.Properties().Where(p => keys.Contains(p.Name, StringComparer.OrdinalIgnoreCase)).ToList())
                    property.Value = mask;
        }
    }
}
