/*
 * Request body for creating a text search context. The input identifies the source, file id and
 * document identifier, with an optional password, time zone and initial page count, and the outer
 * object adds minSecondsAvailable.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace MiveNia
{
    public class TextSearchContextRequest
    {
        public TextSearchContextRequest()
        {
            // seeds... if any fail to deserialize these improperlly appear blank versus blowing
            input = new TextSearchContextRequestInput();
        }
        public TextSearchContextRequestInput input { get; set; }
        public int minSecondsAvailable { get; set; }
    }
    public class TextSearchContextRequestInput
    {
        public string source { get; set; }
        public string fileId { get; set; }
        public string documentIdentifier { get; set; }
        /// <summary>
        /// A null value here drops the key from the Newtonsoft output. countOfInitialPages is
        /// nullable, so it too can be left out rather than sent as 0.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string password { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string timeZone { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? countOfInitialPages { get; set; }
    }
}
