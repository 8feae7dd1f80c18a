/*
 * Request body for the PDF conversion service's info call. pccisVersion is a public field rather
 * than a property, and it has no default.
 */
using System.Text.Json.Serialization;

namespace MiveNia
{
    public class PdfConversionInfoRequestData
    {
        public PdfConversionInfoRequestData()
        {
        }

        public string pccisVersion;
    }
    
    public class PdfConversionInfoRequest
    {
        public PdfConversionInfoRequest()
        {
        }
        
        public PdfConversionInfoRequestData data { set; get; }
    }
}
