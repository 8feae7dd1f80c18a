/*
 * An info response whose data object exposes serviceStatus, ocsVersion and activeRenderer as
 * string fields.
 */
namespace MiveNia
{
    public class OfficeConversionInfoResponseData
    {
        public string serviceStatus;
        public string ocsVersion;           // version of this service
        public string activeRenderer;
    }

    public class OfficeConversionInfoResponse
    {
        public OfficeConversionInfoResponseData data;
    }
}
