/*
 * Error reply from the raster conversion service. Unlike the PDF error reply, the root holds error
 * directly with no data layer in between, and error carries a number, a message and an igerror
 * list.
 */
using System.Text.Json.Serialization;

namespace MiveNia
{
    public class RasterConversionErrorResponseDetails
    {
        public RasterConversionErrorResponseDetails()
        {
        }
        
        public int number { set; get; }
        public string message { set; get; }
        public System.Collections.Generic.List<string> igerror { set; get; }
    }
    
    public class RasterConversionErrorResponse
    {
        public RasterConversionErrorResponse()
        {
        }
        
        public RasterConversionErrorResponseDetails error { set; get; }
    }
}
