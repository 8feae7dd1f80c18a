/*
 * The request body for extracting attachments, wrapping a source filespec and a destination
 * directory in a data object.
 */
namespace MiveNia
{
    public class EmailConversionExtractAttachmentsRequestData
    {
        public string src { get; set; }     // source filespec
        public string dest { get; set; }     // destination directory
    }

    public class EmailConversionExtractAttachmentsRequest
    {
        public EmailConversionExtractAttachmentsRequestData data { get; set; }
    }
}
