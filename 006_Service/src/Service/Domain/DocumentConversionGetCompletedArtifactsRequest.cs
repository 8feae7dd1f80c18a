/*
 * Request envelope that asks a conversion context, by contextId, for the artifacts in
 * requestedArtifacts that have finished.
 */
namespace Service.Domain
{
    public class DocumentConversionGetCompletedArtifactsRequest
    {
        public DocumentConversionGetCompletedArtifactsRequestData data { get; set;}
    }

    public class DocumentConversionGetCompletedArtifactsRequestData
    {
        public string contextId { get; set; }

        public DocumentConversionArtifact[] requestedArtifacts { get; set; }
    }
}
