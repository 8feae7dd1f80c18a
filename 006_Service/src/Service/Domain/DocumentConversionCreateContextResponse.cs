/*
 * Response envelope for creating a conversion context: its data holds the new contextId, or an
 * errorCode with optional details.
 */
namespace Service.Domain
{
    public class DocumentConversionCreateContextResponse
    {
        public DocumentConversionCreateContextResponseData data { get; set; }
    }

    public class DocumentConversionCreateContextResponseData
    {
        public string contextId { get; set; }

        public string errorCode { get; set; }

        public ErrorDetails errorDetails { get; set; }
    }
}
