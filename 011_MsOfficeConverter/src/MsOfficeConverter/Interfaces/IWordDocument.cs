using System;
using Microsoft.Office.Interop.Word;
using MsOfficeConverter.Converter;
using MsOfficeConverter.Data;
using MsOfficeConverter.Logging;

namespace MsOfficeConverter.Interfaces
{
    /// <summary>
    /// Allows control of and access to a Word document
    /// </summary>
    public interface IWordDocument : IOfficeDocument, IDisposable
    {
        /// <summary>
        /// Gets a value indicating whether the document is protected
        /// </summary>
        bool IsProtected { get; }

        /// <summary>
        /// Calculates the page count of this document
        /// </summary>
        int CalcPageCount();

        /// <summary>
        /// Saves this document to destination
        /// </summary>
        /// <param name="filename">Filename to save document as</param>
        /// <param name="outFormat">Format to save file as</param>
        void SaveAs(string filename, OutputFileFormat outFormat);

        /// <summary>
        /// Both counts come back through out parameters, so every caller must pass variables for
        /// disabled and skipped, even when it ignores the totals.
        /// </summary>
        void DeleteHyperlinks(out int disabled, out int skipped);
        void HideFieldCodes();
        /// <summary>
        /// Looks for unlocked fields in this document, attempts to reset them,
        /// and then locks them again. Necessary because Word fields can act
        /// weird, and we have no way to update them
        /// </summary>
        /// <param name="totalCount">Total count of the fields in the document</param>
        /// <returns>The number of fields locked</returns>
        int LockFields(out int totalCount);

        /// <summary>
        /// Uses special code to fit images on the document
        /// </summary>
        void FitImages();

        /// <summary>
        /// Inserts the header into the word document
        /// </summary>
        void InsertHeader(IWordApplication wordApp, WordHeader wordHeader);

        /// <summary>
        /// The result is a disposable enumerator rather than a collection; the caller owns it and
        /// should dispose it after walking the revisions.
        /// </summary>
        IWordRevisions GetRevisions();

        /// <summary>
        /// Sets the markup mode
        /// </summary>
        /// <param name="commentsMode">The mode to set</param>
        void SetMarkupMode(RenderOptions.WordRenderCommentsMode commentsMode);
        int AcceptAllRevisions();
        int RejectAllRevisions();
    }
}
