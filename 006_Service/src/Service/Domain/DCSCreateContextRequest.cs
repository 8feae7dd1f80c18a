/*
 * Request and response bodies for a document conversion service, shaped so that their lowercase
 * property names serialize straight to the JSON wire names. Each top-level request or response
 * wraps its payload in a single data property. The operation lists source documents and the
 * artifacts to produce from them. Response payloads report failures through errorCode and
 * errorDetails. DCSArtifact is shared: it is both requested and returned with a status.
 */
namespace Service.Domain
{
    public class DCSCreateContextRequest
    {
        public DCSCreateContextRequestData data { get; set; }
    }
    public class DCSCreateContextRequestData
    {
        /// <summary>
        /// Pre-creating the operation lets callers fill in documents and artifacts without a null
        /// check first.
        /// </summary>
        public DCSCreateContextRequestData()
        {
            operation = new DCSOperation();
        }

        public int minSecondsAvailable { get; set; }

        public DCSOperation operation { get; set; }
    }

    public class DCSOperation
    {
        public DCSSourceDocument[] sourceDocuments { get; set; }

        public DCSArtifact[] artifacts { get; set; }
    }

    public class DCSSourceDocument
    {
        public string fileId { get; set; }

        public string password { get; set; }
    }

    public class DCSArtifact
    {
        /// <summary>
        /// One artifact type serves both directions: the page range and output path describe the
        /// request, while statusCode, errorCode and errorDetails carry the outcome back.
        /// </summary>
        public string type { get; set; }

        /// <summary>
        /// Position in the operation's sourceDocuments array that this artifact is produced from.
        /// </summary>
        public int sourceDocumentIndex { get; set; }

        public int startSourcePageIndex { get; set; }

        public int pageCount { get; set; }

        public string outputPath { get; set; }

        public int statusCode { get; set; }

        public string errorCode { get; set; }

        public ErrorDetails errorDetails { get; set; }
    }
	
	public class DCSCreateContextResponse
    {
        public DCSCreateContextResponseData data { get; set; }
    }
    public class DCSCreateContextResponseData
    {
        public string contextId { get; set; }

        public string errorCode { get; set; }

        public ErrorDetails errorDetails { get; set; }
    }

    public class DCSSetOperationRequest
    {
        /// <summary>
        /// Setting an operation sends a bare DCSOperation as the payload, not the wrapper used when
        /// creating a context.
        /// </summary>
        public DCSOperation data { get; set; }
    }

    public class DCSSetOperationResponse
    {
        public DCSSetOperationResponseData data { get; set; }
    }

    public class DCSSetOperationResponseData
    {
        public string errorCode { get; set; }

        public ErrorDetails errorDetails { get; set; }
    }

    public class DCSWriteCompletedArtifactRequest
    {
        public DCSWriteCompletedArtifactRequestData data { get; set; }
    }

    public class DCSWriteCompletedArtifactResponse
    {
        public DCSWriteCompletedArtifactResponseData data { get; set; }
    }

    public class DCSWriteCompletedArtifactRequestData
    {
        public string contextId { get; set; }

        /// <summary>
        /// The artifacts asked for in an already created context, named by contextId.
        /// </summary>
        public DCSArtifact[] requestedArtifacts { get; set; }
    }

    public class DCSWriteCompletedArtifactResponseData
    {
        public DCSArtifact[] artifacts { get; set; }

        public string errorCode { get; set; }

        public ErrorDetails errorDetails { get; set; }
    }
    
}
