/*
 * Wraps one Word tracked change and turns it into a Revision record with a zero-based page number
 * and a type label. The constructor chooses which markup layout settings to keep, and GetDetails
 * reads the revision's range from Word and releases that range whether or not the read succeeds.
 * Disposal releases the revision's COM object fully, once.
 */
using System.Runtime.InteropServices;
using MsOfficeConverter;
using MsOfficeConverter.Data;
using MsOfficeConverter.Interfaces;
using MsOfficeConverter.Logging;
using Word = Microsoft.Office.Interop.Word;

namespace A
{
    class WordRevision : Disposable, IWordRevision
    {
        private readonly WordDocument.MarkupLayout settings;
        private Word.Revision revision;

        internal WordRevision(Word.Revision revision, WordDocument.MarkupLayout settings)
        {
            if (settings != null)
            {
                // The settings are kept as given for inline revisions or a valid page setup.
                // Otherwise a copy of the balloon settings is stored. Null settings leave the
                // field null.
                this.settings = (settings.Mode == Word.WdRevisionsMode.wdInLineRevisions || settings.IsValidPageSetup) ? settings : settings.CopyBalloonSettings();
            }

            this.revision = revision;
        }

        public Revision GetDetails(DocumentRevisions parent, Logger log)
        {
            // The range is a separate COM object, so it is released in the finally block even if
            // the page lookup throws.
            var R = revision.Range;
            try
            {
                // Word returns the page number boxed as an object. The unboxing cast turns page 1
                // into index 0.
                object pageNumber = R.Information[Word.WdInformation.wdActiveEndPageNumber] as object;

                int pageIndex = (int)pageNumber - 1;
                double X = 0;
                double Y = 0;

                return new Revision
                {
                    PageNumber = pageIndex,
                    Type = GetRevisionTypeName(revision.Type),
                    X = X,
                    Y = Y
                };
            }
            finally
            {
                Marshal.FinalReleaseComObject(R);
            }
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                if (!Disposed && revision != null)
                {
                    Marshal.FinalReleaseComObject(revision);
                    revision = null;
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Every revision type listed here has its own label. Any other value, including types
        /// added later, gets the default label.
        /// </summary>
        private static string GetRevisionTypeName(Word.WdRevisionType type)
        {
            switch (type)
            {
                case Word.WdRevisionType.wdRevisionInsert:
                    return MD.B(18531);

                case Word.WdRevisionType.wdRevisionDelete:
                    return MD.B(18562);

                case Word.WdRevisionType.wdRevisionProperty:
                    return MD.B(18591);

                case Word.WdRevisionType.wdRevisionParagraphNumber:
                    return MD.B(18622);

                case Word.WdRevisionType.wdRevisionDisplayField:
                    return MD.B(18667);

                case Word.WdRevisionType.wdRevisionReconcile:
                    return MD.B(18706);

                case Word.WdRevisionType.wdRevisionConflict:
                    return MD.B(18775);

                case Word.WdRevisionType.wdRevisionStyle:
                    return MD.B(18824);

                case Word.WdRevisionType.wdRevisionReplace:
                    return MD.B(18849);

                case Word.WdRevisionType.wdRevisionParagraphProperty:
                    return MD.B(18880);

                case Word.WdRevisionType.wdRevisionTableProperty:
                    return MD.B(18929);

                case Word.WdRevisionType.wdRevisionSectionProperty:
                    return MD.B(18970);

                case Word.WdRevisionType.wdRevisionStyleDefinition:
                    return MD.B(19015);

                case Word.WdRevisionType.wdRevisionMovedFrom:
                    return MD.B(19060);

                case Word.WdRevisionType.wdRevisionMovedTo:
                    return MD.B(19093);

                case Word.WdRevisionType.wdRevisionCellInsertion:
                    return MD.B(19122);

                case Word.WdRevisionType.wdRevisionCellDeletion:
                    return MD.B(19157);

                case Word.WdRevisionType.wdRevisionCellMerge:
                    return MD.B(19190);

                default:
                    return MD.B(12225);
            }
        }
    }
}
