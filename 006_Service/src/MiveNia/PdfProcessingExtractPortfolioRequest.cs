/*
 * Request body for extracting a PDF portfolio. The data member carries the source, a target and a
 * password, each a plain string property with no default and no checks.
 */
using System.Text.Json.Serialization;

namespace MiveNia
{
    public class PdfProcessingExtractPortfolioRequestData
    {
        public PdfProcessingExtractPortfolioRequestData()
        {
        }

        public string src { set; get; }

        public string target { set; get; }

        public string password { set; get; }
    }
    
    public class PdfProcessingExtractPortfolioRequest
    {
        public PdfProcessingExtractPortfolioRequest()
        {
        }
        
        public PdfProcessingExtractPortfolioRequestData data { set; get; }
    }
}
