/*
 * Request body for raster document attributes. The data member holds the source, an integer
 * confidence and a password as plain properties with no defaults.
 */
using System.Text.Json.Serialization;

namespace MiveNia
{
    public class RasterConversionDocumentAttributesRequestData
    {
        public RasterConversionDocumentAttributesRequestData()
        {
        }

        public string src { set; get; }
        public int confidence { set; get; }
        public string password { set; get; }
    }
    
    public class RasterConversionDocumentAttributesRequest
    {
        public RasterConversionDocumentAttributesRequest()
        {
        }
        
        public RasterConversionDocumentAttributesRequestData data { set; get; }
    }
}
