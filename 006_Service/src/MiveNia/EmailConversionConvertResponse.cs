/*
 * The response shape for an email conversion: a data wrapper holding an array of attachments, each
 * with a filename and its hash.
 */
namespace MiveNia
{
    public class EmailConversionConvertResponseAttachment
    {
        public string filename { get; set; }
        public string filenameHash { get; set; }
    }

    public class EmailConversionConvertResponseData
    {
        public EmailConversionConvertResponseAttachment[] attachments { get; set; }
    }

    public class EmailConversionConvertResponse
    {
        public EmailConversionConvertResponseData data { get; set; }
    }
}
