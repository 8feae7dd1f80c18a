namespace MiveNia
{
    public class HtmlConversionConvertRequestData
    {
        public string src { get; set; } // source filespec
        /// <summary>
        /// An unset pageNumber is still sent as 0, because ints are always serialized.
        /// </summary>
        public int pageNumber { get; set; }            // page number within the source file
        public bool ignorePageNumber { get; set; }
        public string dest { get; set; }        // destination filespec
    }

    public class HtmlConversionConvertRequest
    {
        public HtmlConversionConvertRequestData data { get; set; }
    }
}
