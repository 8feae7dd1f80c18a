/*
 * Optional opacity settings for draft redaction. Either value left null is dropped from the
 * Newtonsoft output rather than sent as null.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace MiveNia
{
    public class RedactionServiceDraftOptions
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)] public double? opacity { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)] public double? textOpacity { get; set; }
    }
}
