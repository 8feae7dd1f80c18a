/*
 * Reply to the processing info call, holding a version string under data. Both data and
 * pdfcsVersion are public fields.
 */
using System.Text.Json.Serialization;

namespace MiveNia
{
    public class PdfProcessingInfoResponseData
    {
        public PdfProcessingInfoResponseData()
        {
        }

        public string pdfcsVersion;
    }
    
    public class PdfProcessingInfoResponse
    {
        public PdfProcessingInfoResponse()
        {
        }
        
        public PdfProcessingInfoResponseData data;
    }
}
