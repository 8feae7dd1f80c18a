/*
 * An info response whose data object exposes an ecsVersion field.
 */
namespace MiveNia
{
    public class EmailConversionInfoResponseData
    {
        public string ecsVersion;
    }

    public class EmailConversionInfoResponse
    {
        public EmailConversionInfoResponseData data;
    }
}
