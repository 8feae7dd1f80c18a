namespace Service.Domain
{
    public class DocumentConversionCreateContextRequest
    {
        public DocumentConversionCreateContextRequestData data { get; set; }    
    }

    public class DocumentConversionCreateContextRequestData
    {
        /// <summary>
        /// Defaults to 0 when the JSON omits it.
        /// </summary>
        public int minSecondsAvailable { get; set; }

        public DocumentConversionOperation operation { get; set; }
    }

    public class DocumentConversionOperation
    {
        public string contextId { get; set; }

        public DocumentConversionSourceDocument[] sourceDocuments { get; set; }

        public DocumentConversionArtifact[] artifacts { get; set; }
    }

    public class DocumentConversionRevisedSourceDocument
    {
        public string fileId { get; set; }

        public string password { get; set; }
    }

    public class DocumentConversionSourceDocument
    {
        public string fileId { get; set; }

        public string password { get; set; }

        /// <summary>
        /// Only timeZone is dropped from the JSON when null. Other null members keep the
        /// serializer's default handling.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string timeZone { get; set; }

        public DocumentConversionRevisedSourceDocument revised { get; set; }
    }

    public class DocumentConversionArtifact
    {
        public string type { get; set; }

        /// <summary>
        /// These non-nullable indexes default to 0 when unset, so index 0 and "not given" look the
        /// same.
        /// </summary>
        public int sourceDocumentIndex { get; set; }

        public int startSourcePageIndex { get; set; }

        /// <summary>
        /// Nullable members stay null when unset, which tells an absent value apart from zero or
        /// false.
        /// </summary>
        public int? pageCount { get; set; }

        public string path { get; set; }

        public int? startChangeIndex { get; set; }

        public int? changeCount { get; set; }

        public bool? priority { get; set; }

        public int? changeIndex { get; set; }

        /// <summary>
        /// Being dynamic, this value's members are bound at run time, not checked by the compiler.
        /// </summary>
        public dynamic content { get; set; }

        public int? statusCode { get; set; }

        public string errorCode { get; set; }

        public ErrorDetails errorDetails { get; set; }
    }

    public class DocumentConversionArtifactContent
    {
        public int pageCount { get; set; }

        public string path { get; set; }

        public int changeCount { get; set; }
    }

    public class DocumentConversionDocumentAttributesExcellSheetData
    {
        public string name { get; set; }

        /// <summary>
        /// the firstPageIndex property is zero-based.  The first page of the work book has an index of 0.  If
        /// the work book  has two sheets then the second sheet would have a firstPageIndex value of 1.
        /// This index can not be negative.  If there are three sheets in the workbook, then the sheet indices
        /// are 0, 1, 2.
        /// </summary>
        public int firstPageIndex { get; set; }

        public int pageCount { get; set; }
    }

    public class DocumentConversionDocumentAttributesContent
    {
        public int pageCount { get; set; }

        public DocumentConversionDocumentAttributesExcellSheetData[] sheets { get; set; }
    }
}
