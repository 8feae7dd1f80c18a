/*
 * Info reply holding name, version and status as public string fields.
 */
namespace MiveNia
{
    public class RedactionServiceCurrentInfoResponse
    {
        public string name;
        public string version;
        public string status;
    }
}
