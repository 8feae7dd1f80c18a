/*
 * Request body for extracting text from a PDF. The data member holds the source, a password, the
 * pages as a string, and an integer flag for sorting the extracted text by position.
 */
using System.Text.Json.Serialization;

namespace MiveNia
{
    public class PdfProcessingExtractTextRequestData
    {
        public PdfProcessingExtractTextRequestData()
        {
        }

        public string src { set; get; }
        public string password { set; get; }
        public string pages { set; get; }
        public int sortExtractedTextByPosition { set; get; }
    }
    
    public class PdfProcessingExtractTextRequest
    {
        public PdfProcessingExtractTextRequest()
        {
        }
        
        public PdfProcessingExtractTextRequestData data { set; get; }
    }


}
