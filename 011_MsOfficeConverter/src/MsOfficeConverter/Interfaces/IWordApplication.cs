using System;
using Microsoft.Office.Interop.Word;
using MsOfficeConverter.Converter.PowerPoint;

namespace MsOfficeConverter.Interfaces
{
    /// <summary>
    /// Allows control of Word and access to the documents
    /// </summary>
    public interface IWordApplication : IOfficeApplication, IDisposable, IHasSettableActivePrinter
    {
        /// <summary>
        /// Gets the collection for the open Word documents
        /// </summary>
        /// <returns>The collection for the open Word documents</returns>
        IWordDocuments GetDocuments();

        /// <summary>
        /// Compares two documents and returns the document with
        /// changes as a Revision object
        /// </summary>
        /// <param name="docOrig">The original document</param>
        /// <param name="docRev">The revised document</param>
        /// <returns>The revised document</returns>
        IWordDocument Compare(IWordDocument docOrig, IWordDocument docRev);

        /// <summary>
        /// Converts from millimeters used by the API into points
        /// used by this bizarro microsoft application
        /// </summary>
        /// <param name="millimeters">Millimeters to convert</param>
        /// <returns>The equivalent in points</returns>
        float MillimetersToPoints(float millimeters);
    }
}
