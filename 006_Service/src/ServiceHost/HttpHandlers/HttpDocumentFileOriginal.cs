/*
 * Fixes the comparison handler to the Original side of a document comparison.
 */
using MiveNia;

namespace ServiceHost.HttpHandlers
{
    class HttpDocumentFileOriginal : HttpDocumentFileOrgRev
    {
        public HttpDocumentFileOriginal()
            : base(ComparisonSourceDocumentType.Original)
        {
        }
    }
}
