/*
 * Fixes the comparison handler to the Revised side of a document comparison.
 */
using MiveNia;

namespace ServiceHost.HttpHandlers
{
    class HttpDocumentFileRevised: HttpDocumentFileOrgRev
    {
        public HttpDocumentFileRevised()
            : base(ComparisonSourceDocumentType.Revised)
        {
        }
    }
}
