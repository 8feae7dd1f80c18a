/*
 * Request body asking for form information about a PDF. The data member carries the source and a
 * password as plain string properties.
 */
using System.Text.Json.Serialization;

namespace MiveNia
{
    public class PdfProcessingFormInfoRequestData
    {
        public PdfProcessingFormInfoRequestData()
        {
        }

        public string src { set; get; }
        public string password { set; get; }
    }
    
    public class PdfProcessingFormInfoRequest
    {
        public PdfProcessingFormInfoRequest()
        {
        }
        
        public PdfProcessingFormInfoRequestData data { set; get; }
    }


}
