/*
 * Reply carrying a work file id and its expiration time, kept as a string rather than parsed into
 * a DateTime.
 */
using System.Text.Json.Serialization;

namespace MiveNia
{
    public class WorkFileServiceExtendExpirationResponseData
    {
        public string workfileId { get; set; }
        public string expirationDateTime { get; set; }
    }

    public class WorkFileServiceExtendExpirationResponse
    {
        public WorkFileServiceExtendExpirationResponseData data { get; set; }
    }
}
