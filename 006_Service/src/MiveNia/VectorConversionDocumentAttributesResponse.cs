/*
 * Reply to the vector document attributes call. The data member reports the page count, an integer
 * confidence and an array of content type strings.
 */
using System.Text.Json.Serialization;

namespace MiveNia
{
    public class VectorConversionDocumentAttributesResponseData
    {
        public VectorConversionDocumentAttributesResponseData()
        {
        }

        public int pageCount { set; get; }
        public int confidence { set; get; }
        public string[] contentType { set; get; }
    }
    
    public class VectorConversionDocumentAttributesResponse
    {
        public VectorConversionDocumentAttributesResponse()
        {
        }
        
        public VectorConversionDocumentAttributesResponseData data { set; get; }
    }
}
