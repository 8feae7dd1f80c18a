/// <summary>
/// Contract to store and fetch a DocumentConversionContext for a Document.
/// </summary>
interface IDocumentConversionContextRepository
{
    void WriteContext(MiveNia.Document document, DocumentConversionContext searchConversionContext);

    DocumentConversionContext GetContext(MiveNia.Document document);
}
