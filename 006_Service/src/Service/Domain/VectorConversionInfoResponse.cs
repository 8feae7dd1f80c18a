/*
 * JSON response shape whose data object carries a single version string.
 */
namespace Service.Domain
{
    public class VectorConversionInfoResponseData
    {
        public string vcsVersion;
    }

    public class VectorConversionInfoResponse
    {
        public VectorConversionInfoResponseData data;
    }
}
