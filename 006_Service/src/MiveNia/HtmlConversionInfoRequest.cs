/*
 * An info request whose data object carries a pccisVersion string field.
 */
namespace MiveNia
{
    public class HtmlConversionInfoRequestData
    {
        public string pccisVersion;
    }

    public class HtmlConversionInfoRequest
    {
        public HtmlConversionInfoRequestData data { get; set; }
    }
}
