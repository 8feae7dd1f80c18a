/*
 * An info request whose data object holds a pccisVersion string field.
 */
namespace MiveNia
{
    public class ErrorReprotingInfoRequestData
    {
        public string pccisVersion;
    }

    public class ErrorReprotingInfoRequest
    {
        public ErrorReprotingInfoRequestData data { get; set; }
    }
}
