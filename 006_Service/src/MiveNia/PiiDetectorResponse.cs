/*
 * Status reply from the PII detector: a process id, an affinity token, a state, a percent complete
 * and an expiration time kept as a string.
 */
namespace MiveNia
{
    public class PiiDetectorExternalResponse
    {
        public string processId { get; set; }

        public string affinityToken { get; set; }

        public string state { get; set; }

        public int percentComplete { get; set; }
        public string expirationDateTime { get; set; }
    }
}
