/*
 * Response envelope for setting a conversion operation; its data carries only an errorCode and
 * optional errorDetails.
 */
namespace Service.Domain
{
    public class DocumentConversionSetOperationResponse
    {
        public DocumentConversionSetOperationResponseData data { get; set; }
    }

    public class DocumentConversionSetOperationResponseData
    {
        public string errorCode { get; set; }

        public ErrorDetails errorDetails { get; set; }
    }
}
