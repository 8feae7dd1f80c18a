using System;
using Microsoft.Office.Interop.Word;

namespace MsOfficeConverter.Interfaces
{
    /// <summary>
    /// Allows iteration and opening of Word documents within Word
    /// </summary>
    public interface IWordDocuments : IDisposable
    {
        /// <summary>
        /// The number of documents in the documents collection
        /// </summary>
        int Count
        {
            // Read-only, and read at the moment of the call, so the value can change after Open
            // and can be zero when no document is open.
            get;
        }

        /// <summary>
        /// Open a new document in Word from a file
        /// </summary>
        /// <param name="filename">The file to open</param>
        /// <param name="password">Password if applicable</param>
        /// <param name="withRepair">Whether to open with repair</param>
        /// <param name="openReadOnly">Whether to open read only</param>
        /// <returns>Reference to the open WordDocument</returns>
        IWordDocument Open(string filename, string password, bool withRepair, bool openReadOnly);

    }
}
