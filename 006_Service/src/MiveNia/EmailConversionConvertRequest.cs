/*
 * The request body for an email conversion, with source, destination and optional time zone inside
 * a data wrapper.
 */
using Newtonsoft.Json;

namespace MiveNia
{
    public class EmailConversionConvertRequestData
    {
        public string src { get; set; }
        public string dest { get; set; }
        /// <summary>
        /// Json.NET leaves timeZone out of the serialized JSON when it is null.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string timeZone { get; set; }        // IANA Time Zone name
    }

    public class EmailConversionConvertRequest
    {
        public EmailConversionConvertRequestData data { get; set; }
    }
}
