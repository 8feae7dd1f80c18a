/*
 * Reply to the form info call. The data member holds formType, a list of strings that stays null
 * when the reply has none, since nothing seeds it.
 */
using System.Text.Json.Serialization;
using System.Collections.Generic;

namespace MiveNia
{
    public class PdfProcessingFormInfoResponseData
    {
        public PdfProcessingFormInfoResponseData()
        {
        }

        public List<string> formType { set; get; }
    }
    
    public class PdfProcessingFormInfoResponse
    {
        public PdfProcessingFormInfoResponse()
        {
        }
        
        public PdfProcessingFormInfoResponseData data { set; get; }
    }
}
