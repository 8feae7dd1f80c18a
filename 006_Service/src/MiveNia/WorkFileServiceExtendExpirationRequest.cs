/*
 * Request body that names a work file by id and gives a minimum number of seconds, wrapped in a
 * data object.
 */
using System.Text.Json.Serialization;

namespace MiveNia
{
    public class WorkFileServiceExtendExpirationRequestData
    {
        public string workfileId { get; set; }
        public int minimumSecondsAvailable { get; set; }
    }

    public class WorkFileServiceExtendExpirationRequest
    {
        public WorkFileServiceExtendExpirationRequestData data { get; set; }
    }
}
