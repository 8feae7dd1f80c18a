/*
 * Request body for scaling a raster image. The data member holds the source, a scale factor as a
 * double, the destination and its format, and a cache timeout that only this assembly can set.
 */
using System.Text.Json.Serialization;

namespace MiveNia
{
    public class RasterDataConversionScaleRequestData
    {
        public RasterDataConversionScaleRequestData()
        {
        }

        public string src { set; get; }
        public double scale { set; get; }
        public string destFormat { set; get; }
        public string dest { set; get; }
        public int cacheTimeout { get; internal set; }
    }
    
    public class RasterConversionScaleRequest
    {
        public RasterConversionScaleRequest()
        {
        }
        
        public RasterDataConversionScaleRequestData data { set; get; }
    }


}
