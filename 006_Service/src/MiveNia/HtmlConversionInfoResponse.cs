/*
 * An info response whose data object exposes the htmlcsVersion string as a field.
 */
namespace MiveNia
{
    public class HtmlConversionInfoResponseData
    {
        public string htmlcsVersion;        // version of this service
    }

    public class HtmlConversionInfoResponse
    {
        public HtmlConversionInfoResponseData data;
    }
}
