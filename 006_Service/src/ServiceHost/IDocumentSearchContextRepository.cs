/// <summary>
/// Contract to store and fetch a text search context for a Document.
/// </summary>
interface IDocumentSearchContextRepository
{
    void WriteSearchContext(MiveNia.Document document, MiveNia.TextSearchContextResponse searchContext);

    MiveNia.TextSearchContextResponse GetSearchContext(MiveNia.Document document);
}
