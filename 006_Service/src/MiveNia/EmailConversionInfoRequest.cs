/*
 * An info request whose data object carries a pccisVersion string field.
 */
namespace MiveNia
{
    public class EmailConversionInfoRequestData
    {
        public string pccisVersion;
    }

    public class EmailConversionInfoRequest
    {
        public EmailConversionInfoRequestData data { get; set; }
    }
}
