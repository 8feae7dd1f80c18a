/*
 * Response envelope that lists the completed conversion artifacts, with errorCode and errorDetails
 * fields for reporting a failure.
 */
namespace Service.Domain
{
    public class DocumentConversionGetCompletedArtifactsResponse
    {
        public DocumentConversionGetCompletedArtifactsResponseData data { get; set; }
    }

    public class DocumentConversionGetCompletedArtifactsResponseData
    {
        public DocumentConversionArtifact[] artifacts { get; set; }

        public string errorCode { get; set; }

        public ErrorDetails errorDetails { get; set; }
    }
}
