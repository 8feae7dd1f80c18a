/*
 * Reply to the raster document attributes call. The data member reports the page count, a
 * confidence, a content type array and, unlike the PDF and vector replies, a password string.
 */
using System.Text.Json.Serialization;

namespace MiveNia
{
    public class RasterConversionDocumentAttributesResponseData
    {
        public RasterConversionDocumentAttributesResponseData()
        {
        }

        public int pageCount { set; get; }
        public int confidence { set; get; }
        public string password { set; get; }
        public string[] contentType { set; get; }
    }
    
    public class RasterConversionDocumentAttributesResponse
    {
        public RasterConversionDocumentAttributesResponse()
        {
        }
        
        public RasterConversionDocumentAttributesResponseData data { set; get; }
    }


}
