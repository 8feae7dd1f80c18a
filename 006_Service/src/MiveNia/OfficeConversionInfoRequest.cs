/*
 * An info request whose data object carries a pccisVersion string field.
 */
namespace MiveNia
{
    public class OfficeConversionInfoRequestData
    {
        public string pccisVersion;
    }

    public class OfficeConversionInfoRequest
    {
        public OfficeConversionInfoRequestData data { get; set; }
    }
}
