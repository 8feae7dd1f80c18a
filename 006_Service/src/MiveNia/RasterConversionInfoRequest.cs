/*
 * Request body for the raster conversion service's info call. pccisVersion is a public field
 * rather than a property, and it has no default.
 */
using System.Text.Json.Serialization;

namespace MiveNia
{
    public class RasterConversionInfoRequestData
    {
        public RasterConversionInfoRequestData()
        {
        }

        public string pccisVersion;
    }
    
    public class RasterConversionInfoRequest
    {
        public RasterConversionInfoRequest()
        {
        }
        
        public RasterConversionInfoRequestData data { set; get; }
    }
}
