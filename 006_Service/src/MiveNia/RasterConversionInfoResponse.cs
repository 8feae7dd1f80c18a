/*
 * Reply to the raster info call, holding rcsVersion under data. Both data and rcsVersion are
 * public fields rather than properties.
 */
using System.Text.Json.Serialization;

namespace MiveNia
{
    public class RasterConversionInfoResponseData
    {
        public RasterConversionInfoResponseData()
        {
        }

        public string rcsVersion;
    }
    
    public class RasterConversionInfoResponse
    {
        public RasterConversionInfoResponse()
        {
        }
        
        public RasterConversionInfoResponseData data;
    }


}
