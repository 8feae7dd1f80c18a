/*
 * Reply to a search task: the process id, affinity token, state, percent complete and expiration.
 * It also echoes the input using the request's term class, but without the context id.
 */
using System.Collections.Generic;

namespace MiveNia
{
    public class TextSearchTaskExternalResponse
    {
        public string processId { get; set; }
        public string affinityToken { get; set; }
        public TextSearchTaskEchoedInput input { get; set; }
        public string state { get; set; }
        public int percentComplete { get; set; }
        public string expirationDateTime { get; set; }
    }

    public class TextSearchTaskEchoedInput
    {
        public string searchType { get; set; }
        public List<TextSearchTaskRequestSearchTerm> searchTerms { get; set; }
        public int distance { get; set; }
        public int contextPadding { get; set; }
    }
}
