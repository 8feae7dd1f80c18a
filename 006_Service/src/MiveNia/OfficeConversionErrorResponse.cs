/*
 * An error response shape in which data.error holds a numeric code, a message and a list of
 * igerror strings, all exposed as settable properties.
 */
using System.Collections.Generic;

namespace MiveNia
{
    public class OfficeConversionErrorResponseDetails
    {
        public int number { get; set; }
        public string message { get; set; }
        public List<string> igerror { get; set; }
    }

    public class OfficeConversionErrorResponseData
    {
        public OfficeConversionErrorResponseDetails error { get; set; }
    }

    public class OfficeConversionErrorResponse
    {
        public OfficeConversionErrorResponseData data { get; set; }
    }
}
