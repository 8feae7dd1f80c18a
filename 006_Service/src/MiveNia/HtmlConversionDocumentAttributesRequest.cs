/*
 * The request body asking for document attributes, with the source filespec inside a data wrapper.
 */
namespace MiveNia
{
    public class HtmlConversionDocumentAttributesRequestData
    {
        public string src { get; set; }     // source filespec
    }

    public class HtmlConversionDocumentAttributesRequest
    {
        public HtmlConversionDocumentAttributesRequestData data { get; set; }
    }
}
