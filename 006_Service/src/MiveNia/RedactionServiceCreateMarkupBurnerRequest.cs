/*
 * Request body for starting a markup burn. The input names a document file and a markup file by
 * id, and the outer object adds minSecondsAvailable as a long.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace MiveNia
{
    public class RedactionServiceCreateMarkupBurnerRequestInput
    {
        public string documentFileId { get; set; }
        public string markupFileId { get; set; }
        /// <summary>
        /// When null, Newtonsoft leaves this key out of the JSON instead of writing null. The same
        /// holds for redactionOptions on the next line.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)] public string[] removeFormFields { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)] public RedactionServiceRedactionOptions redactionOptions { get; set; }
    }
    public class RedactionServiceCreateMarkupBurnerRequest
    {
        public RedactionServiceCreateMarkupBurnerRequestInput input { get; set; }
        public long minSecondsAvailable { get; set; }
    }
}
