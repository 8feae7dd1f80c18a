/*
 * Request body for a raster conversion. The data member names the source, the destination and its
 * format, a page number, a password, a list of watermarks and a cache timeout.
 */
using System.Text.Json.Serialization;
using System.Collections.Generic;

namespace MiveNia
{
    public class RasterDataConversionConvertRequestData
    {
        public RasterDataConversionConvertRequestData()
        {
        }

        public string src { set; get; }
        public string destFormat { set; get; }
        public int pageNumber { set; get; }
        public string password { set; get; }
        public string dest { set; get; }
        public List<WatermarkProperties> watermarks { set; get; }
        /// <summary>
        /// The setter is internal, so only code in this assembly assigns it, while the public
        /// getter still lets the value be read and written out.
        /// </summary>
        public int cacheTimeout { get; internal set; }
    }

    public class RasterConversionConvertRequest
    {
        public RasterConversionConvertRequest()
        {
        }
        
        public RasterDataConversionConvertRequestData data { set; get; }
    }
}
