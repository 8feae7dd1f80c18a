/*
 * Reply to the PDF document attributes call. Its data member reports the page count, an integer
 * confidence and an array of content type strings, with no logic of its own.
 */
using System.Text.Json.Serialization;

namespace MiveNia
{
    public class PdfConversionDocumentAttributesResponseData
    {
        public PdfConversionDocumentAttributesResponseData()
        {
        }

        public int pageCount { set; get; }
        public int confidence { set; get; }
        public string[] contentType { set; get; }
    }
    
    public class PdfConversionDocumentAttributesResponse
    {
        public PdfConversionDocumentAttributesResponse()
        {
        }
        
        public PdfConversionDocumentAttributesResponseData data { set; get; }
    }


}
