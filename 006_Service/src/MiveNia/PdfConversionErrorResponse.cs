/*
 * Describes an error reply from the PDF conversion service in three nested layers: the root holds
 * data, data holds error, and error carries a number, a message and a list named igerror.
 */
using System.Text.Json.Serialization;

namespace MiveNia
{
    public class PdfConversionErrorResponseDetails
    {
        public PdfConversionErrorResponseDetails()
        {
        }
        
        public int number { set; get; }
        public string message { set; get; }
        /// <summary>
        /// No constructor seeds this list, so it stays null when a reply leaves it out.
        /// </summary>
        public System.Collections.Generic.List<string> igerror { set; get; }
    }

    public class PdfConversionErrorResponseData
    {
        public PdfConversionErrorResponseData()
        {
        }
        
        public PdfConversionErrorResponseDetails error { set; get; }
    }
    
    public class PdfConversionErrorResponse
    {
        public PdfConversionErrorResponse()
        {
        }
        
        public PdfConversionErrorResponseData data { set; get; }
    }
}
