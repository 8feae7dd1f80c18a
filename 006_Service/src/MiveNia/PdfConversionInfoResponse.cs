/*
 * Reply to the info call, holding a version string under data. Both data and pdfcsVersion are
 * public fields rather than properties.
 */
using System.Text.Json.Serialization;

namespace MiveNia
{
    public class PdfConversionInfoResponseData
    {
        public PdfConversionInfoResponseData()
        {
        }

        public string pdfcsVersion;
    }
    
    public class PdfConversionInfoResponse
    {
        public PdfConversionInfoResponse()
        {
        }
        
        public PdfConversionInfoResponseData data;
    }


}
