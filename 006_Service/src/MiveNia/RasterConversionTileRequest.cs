/*
 * Request body for cutting a tile out of a raster source. The data member gives the tile's x, y,
 * width and height as integers, along with a scale factor, the destination and its format.
 */
using System.Text.Json.Serialization;

namespace MiveNia
{
    public class RasterDataConversionTileRequestData
    {
        public RasterDataConversionTileRequestData()
        {
        }

        public string src { set; get; }
        public int x { set; get; }
        public int y { set; get; }
        public int width { set; get; }
        public int height { set; get; }
        public double scale { set; get; }
        public string destFormat { set; get; }
        public string dest { set; get; }
        /// <summary>
        /// The setter is internal, so only code in this assembly assigns the timeout, while the
        /// public getter still exposes it.
        /// </summary>
        public int cacheTimeout { get; internal set; }
    }
    
    public class RasterConversionTileRequest
    {
        public RasterConversionTileRequest()
        {
        }
        
        public RasterDataConversionTileRequestData data { set; get; }
    }


}
