/*
 * Info reply with name, version and status as public string fields.
 */
namespace MiveNia
{
    public class WorkFileServiceCurrentInfoResponse
    {
        public string name;
        public string version;
        public string status;
    }
}
