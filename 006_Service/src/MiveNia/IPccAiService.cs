using Service.Domain;
using NLog;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace MiveNia
{
    /// <summary>
    /// Request body for a document classifier call. Property names are lowercase so that
    /// Newtonsoft.Json, which uses member names as-is by default, writes the JSON field names the
    /// service expects.
    /// </summary>
    public class DocumentClassifierRequest
    {
        /// <summary>
        /// The constructor always creates input, so callers can set input fields without a null
        /// check.
        /// </summary>
        public DocumentClassifierRequest()
        {
            input = new DocumentClassifierRequestInput();
        }
        
        /// <summary>
        /// Gets or sets the input.
        /// Contains the input parameters for the API
        /// </summary>
        public DocumentClassifierRequestInput input { get; set; }

        /// <summary>
        /// Gets or sets the minimum seconds available for API call.
        /// Callers should specify the minimum number of seconds of availability required for the entire API call to complete.
        /// </summary>
        public int minSecondsAvailable {get; set;}        
    }

    /// <summary>
    /// Input block of a classifier request. contextId names the search context, and classifications
    /// lists the candidate labels to classify against.
    /// </summary>
    public class DocumentClassifierRequestInput
    {
        /// <summary>
        /// Gets or sets the contextId.
        /// Context ID of the document query processing should be performed against.
        /// </summary>
        public string contextId { get; set; }
        
        /// <summary>
        /// Gets or sets the classifications.
        /// </summary>
        public string[] classifications {get; set;}        
        
    }


    /// <summary>
    /// Reply fields for a classifier resource. Every field is kept as a string, including
    /// expirationDateTime, so no date parsing happens here.
    /// </summary>
    public class DocumentClassifierExternalResponse
    {
        /// <summary>
        /// Gets or sets the processId.
        /// </summary>
        public string processId { get; set; }

        /// <summary>
        /// Gets or sets the affinityToken.
        /// </summary>
        public string affinityToken { get; set; }

        /// <summary>
        /// Gets or sets the state.
        /// </summary>
        public string state { get; set; }

        /// <summary>
        /// Gets or sets the expirationDateTime.
        /// </summary>
        public string expirationDateTime { get; set; }

    }
    /// <summary>
    /// Request body for a document querier call, with the same outer shape as the classifier
    /// request.
    /// </summary>
    public class DocumentQuerierRequest
    {
        /// <summary>
        /// input is always created here, so it is never null on a new instance.
        /// </summary>
        public DocumentQuerierRequest()
        {
            input = new DocumentQuerierRequestInput();
        }
        
        /// <summary>
        /// Gets or sets the input.
        /// Contains the input parameters for the API
        /// </summary>
        public DocumentQuerierRequestInput input { get; set; }

        /// <summary>
        /// Gets or sets the minimum seconds available for API call.
        /// Callers should specify the minimum number of seconds of availability required for the entire API call to complete.
        /// </summary>
        public int minSecondsAvailable {get; set;}        
    }

    /// <summary>
    /// Input block of a querier request: the search context to run against and the query text.
    /// </summary>
    public class DocumentQuerierRequestInput
    {
        /// <summary>
        /// Gets or sets the contextId.
        /// Context ID of the document query processing should be performed against.
        /// </summary>
        public string contextId { get; set; }
        
        /// <summary>
        /// Gets or sets the query.
        /// </summary>
        public string query {get; set;}        
        
    }


    /// <summary>
    /// Reply fields for a querier resource. Every field, including expirationDateTime, is a string.
    /// </summary>
    public class DocumentQuerierExternalResponse
    {
        /// <summary>
        /// Gets or sets the processId.
        /// </summary>
        public string processId { get; set; }

        /// <summary>
        /// Gets or sets the affinityToken.
        /// </summary>
        public string affinityToken { get; set; }

        /// <summary>
        /// Gets or sets the state.
        /// </summary>
        public string state { get; set; }

        /// <summary>
        /// Gets or sets the expirationDateTime.
        /// </summary>
        public string expirationDateTime { get; set; }

    }
    /// <summary>
    /// Request body for a document summarizer call. Its input carries only a contextId.
    /// </summary>
    public class DocumentSummarizerRequest
    {
        /// <summary>
        /// input is always created here, so it is never null on a new instance.
        /// </summary>
        public DocumentSummarizerRequest()
        {
            input = new DocumentSummarizerRequestInput();
        }
        
        /// <summary>
        /// Gets or sets the input.
        /// Contains the input parameters for the API
        /// </summary>
        public DocumentSummarizerRequestInput input { get; set; }

        /// <summary>
        /// Gets or sets the minimum seconds available for API call.
        /// Callers should specify the minimum number of seconds of availability required for the entire API call to complete.
        /// </summary>
        public int minSecondsAvailable {get; set;}        
    }

    public class DocumentSummarizerRequestInput
    {
        /// <summary>
        /// Gets or sets the contextId.
        /// Context ID of the document query processing should be performed against.
        /// </summary>
        public string contextId { get; set; }
    }


    /// <summary>
    /// Reply fields for a summarizer resource. Every field, including expirationDateTime, is a
    /// string.
    /// </summary>
    public class DocumentSummarizerExternalResponse
    {
        /// <summary>
        /// Gets or sets the processId.
        /// </summary>
        public string processId { get; set; }

        /// <summary>
        /// Gets or sets the affinityToken.
        /// </summary>
        public string affinityToken { get; set; }

        /// <summary>
        /// Gets or sets the state.
        /// </summary>
        public string state { get; set; }

        /// <summary>
        /// Gets or sets the expirationDateTime.
        /// </summary>
        public string expirationDateTime { get; set; }

    }
    /// <summary>
    /// Request body for a document tagger call. Its input carries only a contextId.
    /// </summary>
    public class DocumentTaggerRequest
    {
        /// <summary>
        /// input is always created here, so it is never null on a new instance.
        /// </summary>
        public DocumentTaggerRequest()
        {
            input = new DocumentTaggerRequestInput();
        }
        
        /// <summary>
        /// Gets or sets the input.
        /// Contains the input parameters for the API
        /// </summary>
        public DocumentTaggerRequestInput input { get; set; }

        /// <summary>
        /// Gets or sets the minimum seconds available for API call.
        /// Callers should specify the minimum number of seconds of availability required for the entire API call to complete.
        /// </summary>
        public int minSecondsAvailable {get; set;}        
    }

    public class DocumentTaggerRequestInput
    {
        /// <summary>
        /// Gets or sets the contextId.
        /// Context ID of the document query processing should be performed against.
        /// </summary>
        public string contextId { get; set; }
    }


    /// <summary>
    /// Reply fields for a tagger resource. Every field, including expirationDateTime, is a string.
    /// </summary>
    public class DocumentTaggerExternalResponse
    {
        /// <summary>
        /// Gets or sets the processId.
        /// </summary>
        public string processId { get; set; }

        /// <summary>
        /// Gets or sets the affinityToken.
        /// </summary>
        public string affinityToken { get; set; }

        /// <summary>
        /// Gets or sets the state.
        /// </summary>
        public string state { get; set; }

        /// <summary>
        /// Gets or sets the expirationDateTime.
        /// </summary>
        public string expirationDateTime { get; set; }

    }
    /// <summary>
    /// Each method takes an already serialized JSON body and returns the upstream response. On a
    /// 200 the response body may have been rewritten before it is returned.
    /// </summary>
    interface IPccAiService {
        CachedHttpResponse CreateDocumentSummarizer(string requestBody, string affinityToken, long timeout);
        CachedHttpResponse CreateDocumentTagger(string requestBody, string affinityToken, long timeout);
        CachedHttpResponse CreateDocumentClassifier(string requestBody, string affinityToken, long timeout);
        CachedHttpResponse CreateDocumentQuerier(string requestBody, string affinityToken, long timeout);
    }
}
