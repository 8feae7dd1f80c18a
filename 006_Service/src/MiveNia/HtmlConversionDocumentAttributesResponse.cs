/*
 * An attributes response whose data carries a page count, a confidence integer and an array of
 * content type strings.
 */
namespace MiveNia
{
    public class HtmlConversionDocumentAttributesResponseData
    {
        public int pageCount { get; set; }
        public int confidence { get; set; }
        public string[] contentType { get; set; }
    }

    public class HtmlConversionDocumentAttributesResponse
    {
        public HtmlConversionDocumentAttributesResponseData data { get; set; }
    }
}
