/*
 * Reply describing a search context: its id, affinity token, the echoed input, a reuse context id,
 * state, error code, percent complete and an expiration string.
 */
namespace MiveNia
{
    public class TextSearchContextResponse
    {
        public string contextId { get; set; }
        public string affinityToken { get; set; }
        public TextSearchContextRequestInput input { get; set; }
        public string reuseContextId { get; set; }
        public string state { get; set; }
        public string errorCode { get; set; }
        public int percentComplete { get; set; }
        public string expirationDateTime { get; set; }
    }
}
