/*
 * Request body for vector document attributes. The data member holds the source and a confidence
 * value, and unlike the PDF and raster variants it has no password.
 */
using System.Text.Json.Serialization;

namespace MiveNia
{
    public class VectorConversionDocumentAttributesRequestData
    {
        public VectorConversionDocumentAttributesRequestData()
        {
        }

        public string src { set; get; }
        public int confidence { set; get; }
    }
    
    public class VectorConversionDocumentAttributesRequest
    {
        public VectorConversionDocumentAttributesRequest()
        {
        }
        
        public VectorConversionDocumentAttributesRequestData data { set; get; }
    }
}
