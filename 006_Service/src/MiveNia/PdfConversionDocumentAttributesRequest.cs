/*
 * Request body for asking the PDF conversion service for document attributes. The outer object's
 * single data member carries the source, an integer confidence and a password, none of which has a
 * default.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace MiveNia
{
    public class PdfConversionDocumentAttributesRequestData
    {
        public PdfConversionDocumentAttributesRequestData()
        {
        }

        public string src { set; get; }
        public int confidence { set; get; }
        public string password { set; get; }
    }
    
    public class PdfConversionDocumentAttributesRequest
    {
        public PdfConversionDocumentAttributesRequest()
        {
        }
        
        public PdfConversionDocumentAttributesRequestData data { set; get; }
    }
}
