using System;
using Microsoft.Office.Interop.Word;
using MsOfficeConverter.Logging;
using MsOfficeConverter.Data;

namespace MsOfficeConverter.Interfaces
{
    /// <summary>
    /// Allows iteration through a word document's revisions
    /// </summary>
    public interface IWordRevision : IDisposable
    {
        /// <summary>
        /// Takes the owning Data.DocumentRevisions and a Logger, both supplied by the caller.
        /// </summary>
        Data.Revision GetDetails(Data.DocumentRevisions parent, Logger log);
    }
}
