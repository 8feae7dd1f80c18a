/*
 * Request body for the PDF processing service's info call. pccisVersion is a public field rather
 * than a property, and it has no default.
 */
using System.Text.Json.Serialization;

namespace MiveNia
{
    public class PdfProcessingInfoRequestData
    {
        public PdfProcessingInfoRequestData()
        {
        }

        public string pccisVersion;
    }
    
    public class PdfProcessingInfoRequest
    {
        public PdfProcessingInfoRequest()
        {
        }
        
        public PdfProcessingInfoRequestData data { set; get; }
    }


}
