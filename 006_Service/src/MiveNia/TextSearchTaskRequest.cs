/*
 * Request body for running a search in an existing context. The input names the context, the
 * search type, a list of terms with their case and Unicode flags, a distance and a context
 * padding.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace MiveNia
{
    public class TextSearchTaskRequest
    {
        public TextSearchTaskRequest()
        {
            // seeds... if any fail to deserialize these improperlly appear blank versus blowing
            input = new TextSearchTaskRequestInput();
        }        
        public TextSearchTaskRequestInput input { get; set; }
        public int minSecondsAvailable { get; set; }
    }
    public class TextSearchTaskRequestInput
    {
        public string contextId { get; set; }
        public string searchType { get; set; }
        /// <summary>
        /// Unlike input, no constructor seeds this list, so it stays null when unset. With no
        /// NullValueHandling attribute, Newtonsoft writes it as null under default settings.
        /// </summary>
        public List<TextSearchTaskRequestSearchTerm> searchTerms { get; set; }
        public int distance { get; set; }
        public int contextPadding { get; set; }
    }

    public class TextSearchTaskRequestSearchTerm
    {
        public string pattern { get; set; }
        public bool caseSensitive { get; set; }
        public bool unicodeEnabled { get; set; }
    }
}
