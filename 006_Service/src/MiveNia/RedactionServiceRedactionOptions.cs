/*
 * Options sent with a markup burn request: an overall mode, optional draft options, and how
 * bookmarks, comments and shared images are handled.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;


namespace MiveNia
{
    public class RedactionServiceRedactionOptions
    {
        /// <summary>
        /// Every enum gets a value here, so a freshly built instance uses normal mode, preserves
        /// bookmarks and comments, and redacts shared images.
        /// </summary>
        public RedactionServiceRedactionOptions()
        {
            mode = RedactionServiceRedactionMode.normal;
            bookmarks = RedactionServiceBookmarksRedactionMode.preserve;
            comments = RedactionServiceCommentsRedactionMode.preserve;
            sharedImages = RedactionServiceSharedImagesMode.redact;
        }
        /// <summary>
        /// StringEnumConverter writes the enum as its member name, such as normal, rather than its
        /// number.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))] public RedactionServiceRedactionMode mode { get; set; }
        /// <summary>
        /// A null value is omitted from the JSON.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)] public RedactionServiceDraftOptions draftOptions { get; set; }
        [JsonConverter(typeof(StringEnumConverter))] public RedactionServiceBookmarksRedactionMode bookmarks { get; set; }
        [JsonConverter(typeof(StringEnumConverter))] public RedactionServiceCommentsRedactionMode comments { get; set; }
        [JsonConverter(typeof(StringEnumConverter))] public RedactionServiceSharedImagesMode sharedImages { get; set; }
    }
}
