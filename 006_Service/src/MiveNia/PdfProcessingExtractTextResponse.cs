/*
 * Reply wrapper for PDF text extraction. Its data member's class declares no members of its own.
 */
using System.Text.Json.Serialization;

namespace MiveNia
{
    public class PdfProcessingExtractTextResponseData
    {
        public PdfProcessingExtractTextResponseData()
        {
        }
    }

    public class PdfProcessingExtractTextResponse
    {
        public PdfProcessingExtractTextResponse()
        {
        }
        
        public PdfProcessingExtractTextResponseData data { set; get; }
    }


}
