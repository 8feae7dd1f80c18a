namespace MiveNia
{
    /// <summary>
    /// Mutable holder of content-type details; nothing here validates the version or identifiers.
    /// </summary>
    public class DocumentContentTypeAttributes
    {
        public int AttributeVersion { get; set; }             // version of this DocumentContentTypeAttributes data structure
        public string DocumentContentType { get; set; }        // document content type identifier
        public string DocumentFormat { get; set; }             // basic format of this document content type
    }
}
