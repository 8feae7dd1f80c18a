/*
 * Carries a document's page count as a settable integer.
 */
namespace MiveNia
{
    public class DocumentAttributes
    {
        public int PageCount { get; set; }
    }
}
