/*
 * Wraps one open Word interop Document and runs conversion steps on it: counting pages, exporting
 * PDF, saving as .docx, disabling hyperlinks, locking fields, nudging images, inserting a header,
 * and accepting or rejecting tracked changes. Most public methods first call DisposedThrow. Most
 * COM objects taken from the document are released with Marshal.FinalReleaseComObject in finally
 * blocks, so loops over StoryRanges free each Range as they go. SetMarkupMode sets how the active
 * view shows comments and revisions, then stores the resulting balloon geometry in a nested
 * MarkupLayout. GetRevisions later hands that layout to WordRevisions. Dispose closes the document
 * without saving and releases it.
 */
using Microsoft.Office.Interop.Word;
using MsOfficeConverter;
using MsOfficeConverter.Interfaces;
using MsOfficeConverter.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace A
{
    internal class WordDocument : Disposable, IWordDocument, IOfficeDocument, IDisposable
    {
        private readonly Logger logger;

        private Document document;

        /// <summary>
        /// Stays null until SetMarkupMode gets through a document that has revisions or comments;
        /// GetRevisions passes it, possibly null, to WordRevisions.
        /// </summary>
        private WordDocument.MarkupLayout markupLayout;

        /// <summary>
        /// Field types that LockFields marks as locked; filled once by the static constructor.
        /// </summary>
        private static readonly HashSet<WdFieldType> lockableFieldTypes;

        /// <summary>
        /// Static, so it is shared by every WordDocument: after one HideFieldCodes call succeeds,
        /// later calls on any instance return at once.
        /// </summary>
        private static bool fieldCodesHidden;

        /// <summary>
        /// Read once from the interop document in the constructor and never refreshed.
        /// </summary>
        private bool hasPassword;

        public bool HasPassword
        {
            get
            {
                return this.hasPassword;
            }
            private set
            {
                this.hasPassword = value;
            }
        }

        /// <summary>
        /// True for any protection type other than wdNoProtection, such as read-only or forms-only
        /// protection.
        /// </summary>
        public bool IsProtected
        {
            get
            {
                base.DisposedThrow();
                return this.document.ProtectionType != WdProtectionType.wdNoProtection;
            }
        }

        /// <summary>
        /// The raw interop object is still owned by this wrapper: Dispose closes it, final-releases
        /// it and sets the field to null, after which this returns null.
        /// </summary>
        public Document InteropDocument
        {
            get
            {
                return this.document;
            }
        }

        /// <summary>
        /// Reads HasPassword from the document right away, so the value reflects the document as it
        /// was when wrapped.
        /// </summary>
        internal WordDocument(Document document, Logger logger)
        {
            this.document = document;
            this.HasPassword = document.HasPassword;
            this.logger = logger;
        }

        /// <summary>
        /// Returns only the number of digital signatures in the document's signature set; the set
        /// itself is released before returning.
        /// </summary>
        public int InvalidateSignatures()
        {
            base.DisposedThrow();
            Microsoft.Office.Core.SignatureSet signatures = this.document.Signatures;
            int count = signatures.Count;
            Marshal.FinalReleaseComObject(signatures);
            return count;
        }

        /// <summary>
        /// Asks Word to compute the page statistic; passing Missing for the footnotes/endnotes
        /// argument leaves Word's default in place.
        /// </summary>
        public int CalcPageCount()
        {
            base.DisposedThrow();
            Document doc = this.document;
            object missing = Missing.Value;
            return ((_Document)doc).ComputeStatistics(WdStatistic.wdStatisticPages, ref missing);
        }

        /// <summary>
        /// Passing -1 exports the whole document; any other value exports just that single page
        /// (see ExportPdf).
        /// </summary>
        public void ExportToPdf(string dstFile, int pageNumber, ConvertOptions options)
        {
            base.DisposedThrow();
            WordDocument.ExportPdf(this.document, dstFile, pageNumber, options);
        }

        /// <summary>
        /// Only Docx is accepted; every other format throws NotSupportedException before the
        /// document is touched.
        /// </summary>
        public void SaveAs(string filename, OutputFileFormat outFormat)
        {
            if (outFormat != OutputFileFormat.Docx)
            {
                throw new NotSupportedException(MD.B(13663));
            }
            // The first two arguments are the target path and wdFormatXMLDocument; the other
            // fourteen optional SaveAs arguments all get Missing.Value so Word uses its defaults.
            object missing = Missing.Value;
            object wdFormatXMLDocument = WdSaveFormat.wdFormatXMLDocument;
            Document document = this.document;
            object obj = filename;
            object obj1 = missing;
            object obj2 = missing;
            object obj3 = missing;
            object missing1 = Missing.Value;
            object missing2 = Missing.Value;
            object obj4 = missing;
            object missing3 = Missing.Value;
            object missing4 = Missing.Value;
            object missing5 = Missing.Value;
            object missing6 = Missing.Value;
            object obj5 = missing;
            object missing7 = Missing.Value;
            object missing8 = Missing.Value;
            object missing9 = Missing.Value;
            ((_Document)document).SaveAs(ref obj, ref wdFormatXMLDocument, ref obj1, ref obj2, ref obj3, ref missing1, ref missing2, ref obj4, ref missing3, ref missing4, ref missing5, ref missing6, ref obj5, ref missing7, ref missing8, ref missing9);
        }

        /// <summary>
        /// The same two counters go by ref to each story range's hyperlinks, so whatever Disable
        /// adds carries over from story to story and the out values end as totals for the document.
        /// </summary>
        public void DeleteHyperlinks(out int disabled, out int skipped)
        {
            base.DisposedThrow();
            disabled = 0;
            skipped = 0;
            StoryRanges storyRanges = this.document.StoryRanges;
            try
            {
                foreach (Range range in storyRanges)
                {
                    try
                    {
                        // The wrapper is disposed per range, and the range is final-released in
                        // the finally, even if Disable throws.
                        using (IOfficeHyperlinks<IWordHyperlink> hyperlinks = new WordHyperlinks(range.Hyperlinks))
                        {
                            hyperlinks.Disable(ref disabled, ref skipped);
                        }
                    }
                    finally
                    {
                        Marshal.FinalReleaseComObject(range);
                    }
                }
            }
            finally
            {
                Marshal.FinalReleaseComObject(storyRanges);
            }
        }

        /// <summary>
        /// Hides field codes in the active window's view so fields show their results. A failure
        /// while setting the view is only logged as a warning and leaves the static flag false, so
        /// a later call tries again.
        /// </summary>
        public void HideFieldCodes()
        {
            base.DisposedThrow();
            if (WordDocument.fieldCodesHidden)
            {
                return;
            }
            this.logger.Debug(MD.B(16162), new object[0]);
            Window window = this.document.ActiveWindow;
            try
            {
                try
                {
                    View view = window.View;
                    try
                    {
                        view.ShowFieldCodes = false;
                        WordDocument.fieldCodesHidden = true;
                        this.logger.Debug(MD.B(16205), new object[0]);
                    }
                    finally
                    {
                        Marshal.FinalReleaseComObject(view);
                    }
                }
                catch (Exception exception)
                {
                    this.logger.Warn(MD.B(16260), new object[] { exception });
                }
            }
            finally
            {
                // The window is released even if reading its View threw, because the outer finally
                // wraps the inner catch.
                Marshal.FinalReleaseComObject(window);
            }
        }

        /// <summary>
        /// Returns how many fields were locked and puts the number of all fields seen in
        /// totalCount. For example, a document with a TOC, two REF fields and two PAGE fields gives
        /// 3 locked and totalCount 5.
        /// </summary>
        public int LockFields(out int totalCount)
        {
            base.DisposedThrow();
            try
            {
                // Track changes is switched off before fields are locked; if Word refuses, the
                // failure is only logged and locking still proceeds.
                this.document.TrackRevisions = false;
            }
            catch
            {
                this.logger.Warn(MD.B(16323), new object[0]);
            }
            totalCount = 0;
            int lockedCount = 0;
            StoryRanges storyRanges = this.document.StoryRanges;
            try
            {
                foreach (Range range in storyRanges)
                {
                    // The Fields collection is released together with its range in the finally
                    // below.
                    Fields fields = range.Fields;
                    this.logger.Debug(MD.B(16410), new object[] { range.StoryType, fields.Count });
                    try
                    {
                        foreach (Field field in fields)
                        {
                            // Counted before the type check, so fields of any type and fields
                            // whose Type read throws are still included in totalCount.
                            totalCount = totalCount + 1;
                            try
                            {
                                WdFieldType type = field.Type;
                                if (WordDocument.lockableFieldTypes.Contains(type))
                                {
                                    field.Locked = true;
                                    lockedCount = lockedCount + 1;
                                }
                            }
                            finally
                            {
                                Marshal.FinalReleaseComObject(field);
                            }
                        }
                    }
                    finally
                    {
                        Marshal.FinalReleaseComObject(fields);
                        Marshal.FinalReleaseComObject(range);
                    }
                }
            }
            finally
            {
                Marshal.FinalReleaseComObject(storyRanges);
            }
            return lockedCount;
        }

        /// <summary>
        /// Delegates to ApplyPictureLimits with this document and logger; the logic lives there.
        /// </summary>
        public void FitImages()
        {
            base.DisposedThrow();
            DocumentFieldExtensions.ApplyPictureLimits(this.document, this.logger);
        }

        /// <summary>
        /// Adds a tiny brightness change to pictures and embedded OLE objects: first floating
        /// shapes, then document-level inline shapes, then the inline shapes of each story range.
        /// Successes and failures are summed across all three passes and logged at the end.
        /// </summary>
        public void AdjustImages()
        {
            base.DisposedThrow();
            int adjusted = 0;
            int failed = 0;
            // AdjustShapes and AdjustInlineShapes final-release the collection they receive, so
            // these collections must not be used again after the calls.
            WordDocument.AdjustShapes(this.document.Shapes, ref adjusted, ref failed);
            WordDocument.AdjustInlineShapes(this.document.InlineShapes, ref adjusted, ref failed);
            StoryRanges storyRanges = this.document.StoryRanges;
            try
            {
                // An explicit enumerator is used here, and it is disposed in the finally only when
                // it implements IDisposable.
                IEnumerator enumerator = storyRanges.GetEnumerator();
                try
                {
                    while (enumerator.MoveNext())
                    {
                        Range range = (Range)enumerator.Current;
                        try
                        {
                            WordDocument.AdjustInlineShapes(range.InlineShapes, ref adjusted, ref failed);
                        }
                        finally
                        {
                            Marshal.FinalReleaseComObject(range);
                        }
                    }
                }
                finally
                {
                    if (enumerator is IDisposable)
                    {
                        (enumerator as IDisposable).Dispose();
                    }
                }
            }
            finally
            {
                Marshal.FinalReleaseComObject(storyRanges);
            }
            this.logger.Debug(MD.B(14387), new object[] { adjusted, failed });
        }

        /// <summary>
        /// From and To both get pageNumber, so a value other than -1 yields one page. The fixed
        /// arguments turn off opening the file after export, optimise for print, include markup,
        /// leave out document properties, keep IRM, create no bookmarks and bitmap missing fonts.
        /// Structure tags and ISO 19005-1 output come from options.
        /// </summary>
        private static void ExportPdf(Document document, string dstFile, int pageNumber, ConvertOptions options)
        {
            WdExportRange range = pageNumber != -1 ? WdExportRange.wdExportFromTo : WdExportRange.wdExportAllDocument;
            object missing = Missing.Value;
            ((_Document)document).ExportAsFixedFormat(
                dstFile,
                WdExportFormat.wdExportFormatPDF,
                false,
                WdExportOptimizeFor.wdExportOptimizeForPrint,
                range,
                pageNumber,
                pageNumber,
                WdExportItem.wdExportDocumentWithMarkup,
                false,
                true,
                WdExportCreateBookmarks.wdExportCreateNoBookmarks,
                options.IncludeStructureTags,
                true,
                options.UseIso,
                ref missing);
        }

        /// <summary>
        /// Raises brightness by 0.005 and then releases the PictureFormat, even if the change
        /// throws; the caller passes ownership of the format in.
        /// </summary>
        private static void NudgeBrightness(PictureFormat format)
        {
            try
            {
                format.Brightness += 0.005f;
            }
            finally
            {
                Marshal.FinalReleaseComObject(format);
            }
        }

        /// <summary>
        /// Floating shapes that are pictures or embedded OLE objects are selected and nudged. Any
        /// exception on a shape adds one to failed instead of stopping the loop, and each shape is
        /// released whatever happens. For example, three pictures plus one whose format cannot
        /// change give adjusted 3 and failed 1.
        /// </summary>
        private static void AdjustShapes(Shapes shapes, ref int adjusted, ref int failed)
        {
            try
            {
                foreach (object item in shapes)
                {
                    // The collection is enumerated as object and cast, so a non-Shape item would
                    // throw here, outside the per-shape catch.
                    Shape shape = (Shape)item;
                    try
                    {
                        try
                        {
                            if (shape.Type == Microsoft.Office.Core.MsoShapeType.msoPicture || shape.Type == Microsoft.Office.Core.MsoShapeType.msoEmbeddedOLEObject)
                            {
                                object replace = Missing.Value;
                                // Select takes the optional Replace argument by ref; Missing keeps
                                // Word's default.
                                shape.Select(ref replace);
                                WordDocument.NudgeBrightness(shape.PictureFormat);
                                adjusted = adjusted + 1;
                            }
                        }
                        catch
                        {
                            failed = failed + 1;
                        }
                    }
                    finally
                    {
                        Marshal.FinalReleaseComObject(shape);
                    }
                }
            }
            finally
            {
                Marshal.FinalReleaseComObject(shapes);
            }
        }

        /// <summary>
        /// Same pattern as AdjustShapes but for inline pictures and embedded OLE objects; the
        /// shapes collection is owned by this method and released at the end.
        /// </summary>
        private static void AdjustInlineShapes(InlineShapes shapes, ref int adjusted, ref int failed)
        {
            try
            {
                foreach (InlineShape shape in shapes)
                {
                    try
                    {
                        try
                        {
                            if (shape.Type == WdInlineShapeType.wdInlineShapePicture || shape.Type == WdInlineShapeType.wdInlineShapeEmbeddedOLEObject)
                            {
                                shape.Select();
                                WordDocument.NudgeBrightness(shape.PictureFormat);
                                adjusted = adjusted + 1;
                            }
                        }
                        catch
                        {
                            failed = failed + 1;
                        }
                    }
                    finally
                    {
                        Marshal.FinalReleaseComObject(shape);
                    }
                }
            }
            finally
            {
                Marshal.FinalReleaseComObject(shapes);
            }
        }

        /// <summary>
        /// Delegates to ApplyWordHeader, which gets the document, the application wrapper and the
        /// header description.
        /// </summary>
        public void InsertHeader(IWordApplication wordApp, WordHeader wordHeader)
        {
            base.DisposedThrow();
            DocumentFieldExtensions.ApplyWordHeader(this.document, wordApp, wordHeader);
        }

        /// <summary>
        /// The current markupLayout is passed along, so calling SetMarkupMode first lets
        /// WordRevisions see the balloon geometry; otherwise it gets null.
        /// </summary>
        public IWordRevisions GetRevisions()
        {
            base.DisposedThrow();
            return new WordRevisions(this.document.Revisions, this.markupLayout);
        }

        /// <summary>
        /// Does nothing when the document has no revisions and no comments, or when that check
        /// fails. Otherwise it shows comments only for Render mode, applies WordApplication.RevMode
        /// to the view unless it is -1, and then records the view's layout. Any exception is
        /// swallowed, and markupLayout stays null because it is cleared before the work starts.
        /// </summary>
        public void SetMarkupMode(RenderOptions.WordRenderCommentsMode commentsMode)
        {
            if (!this.HasRevisionsOrComments())
            {
                return;
            }
            try
            {
                this.markupLayout = null;
                Window window = this.document.ActiveWindow;
                View view = window.View;
                try
                {
                    Logger logger = this.logger;
                    string str = MD.B(16461);
                    object[] revMode = new object[] { WordApplication.RevMode, view.RevisionsMode, commentsMode };
                    logger.Debug(str, revMode);
                    // Comments are shown only for WordRenderCommentsMode.Render; every other mode
                    // hides them.
                    view.ShowComments = commentsMode == RenderOptions.WordRenderCommentsMode.Render;
                    if (WordApplication.RevMode != -1)
                    {
                        // The integer setting is cast directly to WdRevisionsMode and set as both
                        // MarkupMode and RevisionsMode, so the view and its markup agree.
                        WdRevisionsMode revMode1 = (WdRevisionsMode)WordApplication.RevMode;
                        view.MarkupMode = revMode1;
                        view.RevisionsMode = revMode1;
                    }
                    // The layout is built completely before it is assigned, so a failure in
                    // ReadFrom leaves markupLayout null instead of half-filled.
                    WordDocument.MarkupLayout layout = new WordDocument.MarkupLayout();
                    layout.ReadFrom(this.document, view, this.logger);
                    this.markupLayout = layout;
                }
                finally
                {
                    Marshal.FinalReleaseComObject(view);
                    Marshal.FinalReleaseComObject(window);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// A positive result counts the revisions accepted; a negative one means the document was
        /// protected or could not be taken out of Final state (see ProcessAllRevisions).
        /// </summary>
        public int AcceptAllRevisions()
        {
            return this.ProcessAllRevisions(true);
        }

        public int RejectAllRevisions()
        {
            return this.ProcessAllRevisions(false);
        }

        /// <summary>
        /// Marking the document Saved and closing it with wdDoNotSaveChanges discards any edits
        /// made during conversion without a prompt. The reference is final-released and nulled even
        /// if Close throws, and the base Dispose runs in every case.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (!base.Disposed && this.document != null)
                {
                    try
                    {
                        this.document.Saved = true;
                        object missing = Missing.Value;
                        object wdDoNotSaveChanges = WdSaveOptions.wdDoNotSaveChanges;
                        Document document = this.document;
                        object obj = missing;
                        object obj1 = missing;
                        ((_Document)document).Close(ref wdDoNotSaveChanges, ref obj, ref obj1);
                    }
                    finally
                    {
                        Marshal.FinalReleaseComObject(this.document);
                        this.document = null;
                    }
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Returns true when the document has at least one revision or one comment. If reading
        /// either collection throws, a warning with the message is logged and false is returned.
        /// Both collections are released in the finally.
        /// </summary>
        private bool HasRevisionsOrComments()
        {
            Microsoft.Office.Interop.Word.Revisions revisions = null;
            Comments comments = null;
            try
            {
                revisions = this.document.Revisions;
                comments = this.document.Comments;
                if ((revisions.Count > 0 ? false : comments.Count <= 0))
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            catch (Exception exception)
            {
                this.logger.Warn(MD.B(16584) + exception.Message, new object[0]);
            }
            finally
            {
                if (revisions != null)
                {
                    Marshal.FinalReleaseComObject(revisions);
                }
                if (comments != null)
                {
                    Marshal.FinalReleaseComObject(comments);
                }
            }
            return false;
        }

        /// <summary>
        /// Activates the document window and notes whether the document is protected. If it is not
        /// protected but is marked Final, it tries to clear Final, and a failure there counts as
        /// protected. It then accepts or rejects all revisions story by story and saves the
        /// document. The summed count is returned, negated when the protected flag is set. For
        /// example, 3 main-text revisions plus 2 footnote revisions on a protected document give
        /// -5, while zero revisions give 0 either way.
        /// </summary>
        private int ProcessAllRevisions(bool accept)
        {
            int total = 0;
            bool flag;
            Window window = this.document.ActiveWindow;
            try
            {
                window.Activate();
                // The protection state is taken before the story loop, so the sign of the result
                // reflects the document as it was before any revisions were processed.
                flag = this.document.ProtectionType != WdProtectionType.wdNoProtection;
                if (!flag && this.document.Final)
                {
                    try
                    {
                        this.document.Final = false;
                    }
                    catch
                    {
                        flag = true;
                    }
                }
            }
            finally
            {
                Marshal.FinalReleaseComObject(window);
            }
            StoryRanges storyRange = this.document.StoryRanges;
            try
            {
                foreach (Range range in storyRange)
                {
                    Microsoft.Office.Interop.Word.Revisions revision = range.Revisions;
                    try
                    {
                        int count = revision.Count;
                        Logger logger = this.logger;
                        string str = MD.B(16651);
                        object[] storyType = new object[] { range.StoryType, count };
                        logger.Debug(str, storyType);
                        // Stories without revisions are skipped, but the document is still saved
                        // after the loop.
                        if (count > 0)
                        {
                            if (accept)
                            {
                                revision.AcceptAll();
                            }
                            else
                            {
                                revision.RejectAll();
                            }
                            total = total + count;
                        }
                    }
                    finally
                    {
                        Marshal.FinalReleaseComObject(revision);
                        Marshal.FinalReleaseComObject(range);
                    }
                }
                // Save runs inside the try, so the StoryRanges collection is released even if
                // saving throws.
                this.document.Save();
            }
            finally
            {
                Marshal.FinalReleaseComObject(storyRange);
            }
            if (!flag)
            {
                return total;
            }
            return -total;
        }

        /// <summary>
        /// Fields of these types are set Locked in LockFields, which keeps Word from updating their
        /// results during later processing or export.
        /// </summary>
        static WordDocument()
        {
            HashSet<WdFieldType> wdFieldTypes = new HashSet<WdFieldType>()
            {
                WdFieldType.wdFieldFillIn,
                WdFieldType.wdFieldRef,
                WdFieldType.wdFieldAsk,
                WdFieldType.wdFieldFileName,
                WdFieldType.wdFieldPrintDate,
                WdFieldType.wdFieldDocProperty,
                WdFieldType.wdFieldSubject,
                WdFieldType.wdFieldTOC,
                WdFieldType.wdFieldMergeField,
                WdFieldType.wdFieldSequence
            };
            WordDocument.lockableFieldTypes = wdFieldTypes;
        }

        /// <summary>
        /// Holds the page and balloon geometry of a Word view showing revisions in balloons. It
        /// computes the scale and offsets that map a position on the unscaled page to its place on
        /// the shrunken page drawn beside the balloon area. ReadFrom or SetPage fill it, and
        /// ToPageX and ToPageY use the result.
        /// </summary>
        internal class MarkupLayout
        {
            /// <summary>
            /// Size values at or near this number are treated as undefined: SetPageSetup accepts a
            /// value only when value + 1 stays below it.
            /// </summary>
            private const double UndefinedValue = 9999999;

            /// <summary>
            /// COM error code that HasBalloonArea treats as meaning the first page is not yet laid
            /// out; any other COM error is rethrown.
            /// </summary>
            private const int PageNotAvailableError = -2146822347;

            private double offsetX;

            private double offsetY;

            private double pageWidth;

            private double pageHeight;

            private double marginLeft;

            private double marginRight;

            private WdRevisionsMode mode;

            private WdRevisionsBalloonWidthType balloonWidthType;

            private float balloonWidth;

            /// <summary>
            /// Shrink factor of the page when balloons take up room; it stays at zero until
            /// ComputeScale runs.
            /// </summary>
            private double pageScale;

            private bool balloonsOnRight;

            /// <summary>
            /// True only when both page width and page height were defined at the last SetPageSetup
            /// call.
            /// </summary>
            private bool isValidPageSetup;

            public double PageWidth
            {
                get
                {
                    return this.pageWidth;
                }
                set
                {
                    this.pageWidth = value;
                }
            }

            public double PageHeight
            {
                get
                {
                    return this.pageHeight;
                }
                set
                {
                    this.pageHeight = value;
                }
            }

            public double MarginLeft
            {
                get
                {
                    return this.marginLeft;
                }
                set
                {
                    this.marginLeft = value;
                }
            }

            public double MarginRight
            {
                get
                {
                    return this.marginRight;
                }
                set
                {
                    this.marginRight = value;
                }
            }

            public WdRevisionsMode Mode
            {
                get
                {
                    return this.mode;
                }
                set
                {
                    this.mode = value;
                }
            }

            public WdRevisionsBalloonWidthType BalloonWidthType
            {
                get
                {
                    return this.balloonWidthType;
                }
                private set
                {
                    this.balloonWidthType = value;
                }
            }

            public float BalloonWidth
            {
                get
                {
                    return this.balloonWidth;
                }
                private set
                {
                    this.balloonWidth = value;
                }
            }

            public double PageScale
            {
                get
                {
                    return this.pageScale;
                }
                set
                {
                    this.pageScale = value;
                }
            }

            public bool BalloonsOnRight
            {
                get
                {
                    return this.balloonsOnRight;
                }
                set
                {
                    this.balloonsOnRight = value;
                }
            }

            public bool IsValidPageSetup
            {
                get
                {
                    return this.isValidPageSetup;
                }
                private set
                {
                    this.isValidPageSetup = value;
                }
            }

            public MarkupLayout()
            {
            }

            /// <summary>
            /// Rounds to the nearest 0.25 using Math.Round's default to-even rule. For example,
            /// 10.3 gives 41.2, then 41, then 10.25; and 10.375 gives 41.5, which rounds to the
            /// even 42, then 10.5.
            /// </summary>
            public static double RoundToQuarter(double value)
            {
                return Math.Round(4 * value) / 4;
            }

            /// <summary>
            /// Negative inputs pass through unchanged. Otherwise the value is scaled and shifted:
            /// with scale 0.8095 and offsetX 0, an input of 100 gives 80.95, which rounds to 81.
            /// Before ComputeScale has run, scale and offset are zero, so every non-negative input
            /// maps to 0.
            /// </summary>
            public double ToPageX(double value)
            {
                if (value < 0)
                {
                    return value;
                }
                return WordDocument.MarkupLayout.RoundToQuarter(this.offsetX + value * this.PageScale);
            }

            /// <summary>
            /// Same mapping as ToPageX but on the vertical axis, where the offset centres the
            /// shrunken page.
            /// </summary>
            public double ToPageY(double value)
            {
                if (value < 0)
                {
                    return value;
                }
                return WordDocument.MarkupLayout.RoundToQuarter(this.offsetY + value * this.PageScale);
            }

            /// <summary>
            /// Takes page size and margins from the document's PageSetup. This step is outside the
            /// try, so its exceptions reach the caller. When the view does not show revisions
            /// inline, it reads the balloon side and width. If no balloon area is found, it forces
            /// inline mode; otherwise it computes the scale, but only when the page setup is valid.
            /// Exceptions after the page setup step are swallowed and leave whatever fields were
            /// already set.
            /// </summary>
            public void ReadFrom(Document document, View view, Logger logger)
            {
                PageSetup pageSetup = document.PageSetup;
                this.SetPageSetup(pageSetup.PageWidth, pageSetup.PageHeight, (double)pageSetup.LeftMargin, (double)pageSetup.RightMargin);
                Marshal.FinalReleaseComObject(pageSetup);
                try
                {
                    this.Mode = view.RevisionsMode;
                    if (this.Mode != Microsoft.Office.Interop.Word.WdRevisionsMode.wdInLineRevisions)
                    {
                        this.BalloonsOnRight = view.RevisionsBalloonSide == Microsoft.Office.Interop.Word.WdRevisionsBalloonMargin.wdRightMargin;
                        this.BalloonWidthType = view.RevisionsBalloonWidthType;
                        this.BalloonWidth = view.RevisionsBalloonWidth;
                        if (!this.HasBalloonArea(document, logger))
                        {
                            this.Mode = Microsoft.Office.Interop.Word.WdRevisionsMode.wdInLineRevisions;
                            return;
                        }
                        if (!this.IsValidPageSetup)
                        {
                            return;
                        }
                        this.ComputeScale(logger);
                    }
                }
                catch
                {
                }
            }

            /// <summary>
            /// Returns false and leaves the scale and offsets untouched when the width or height is
            /// undefined; otherwise it recomputes them from the stored balloon settings.
            /// </summary>
            public bool SetPage(double pageWidth, double pageHeight, double marginLeft, double marginRight, Logger logger)
            {
                if (!this.SetPageSetup(pageWidth, pageHeight, marginLeft, marginRight))
                {
                    return false;
                }
                this.ComputeScale(logger);
                return true;
            }

            /// <summary>
            /// Only the balloon side, width type and width are copied; page size, margins, mode,
            /// scale and offsets start at their defaults in the new instance.
            /// </summary>
            public WordDocument.MarkupLayout CopyBalloonSettings()
            {
                return new WordDocument.MarkupLayout()
                {
                    BalloonsOnRight = this.BalloonsOnRight,
                    BalloonWidthType = this.BalloonWidthType,
                    BalloonWidth = this.BalloonWidth
                };
            }

            /// <summary>
            /// Width and height are always stored, even when undefined, but an undefined margin
            /// keeps its previous value. The return value, also stored in IsValidPageSetup, is true
            /// only when both width and height are defined.
            /// </summary>
            private bool SetPageSetup(double pageWidth, double pageHeight, double marginLeft, double marginRight)
            {
                this.PageWidth = pageWidth;
                this.PageHeight = pageHeight;
                this.MarginLeft = marginLeft + 1 < UndefinedValue ? marginLeft : this.MarginLeft;
                this.MarginRight = marginRight + 1 < UndefinedValue ? marginRight : this.MarginRight;
                return this.IsValidPageSetup = this.PageWidth + 1 < UndefinedValue && this.PageHeight + 1 < UndefinedValue;
            }

            /// <summary>
            /// The balloon margin is the right margin when balloons sit on the right and the left
            /// margin otherwise. For a fixed width, scale = width / (width + balloon - margin); for
            /// example 612 / (612 + 216 - 72) = 0.8095. For a percent width of 25 with margin 72,
            /// scale = 1 / (1 + 0.25 - 0.1176) = 0.8831.
            /// </summary>
            private void ComputeScale(Logger logger)
            {
                double balloonPart;
                double marginPart;
                double balloonMargin;
                if (this.BalloonsOnRight)
                {
                    balloonMargin = this.MarginRight;
                }
                else
                {
                    balloonMargin = this.MarginLeft;
                }
                if (this.BalloonWidthType != WdRevisionsBalloonWidthType.wdBalloonWidthPercent)
                {
                    this.PageScale = this.PageWidth / (this.PageWidth + (double)this.BalloonWidth - balloonMargin);
                }
                else
                {
                    balloonPart = this.BalloonWidth / 100d;
                    marginPart = balloonMargin / this.PageWidth;
                    this.PageScale = 1 / (1 + balloonPart - marginPart);
                }
                double offset;
                // With balloons on the left the page is pushed right by the space it gave up, for
                // example 612 × (1 - 0.8095) = 116.6; with balloons on the right it stays at x =
                // 0.
                if (!this.BalloonsOnRight)
                {
                    offset = this.PageWidth * (1 - this.PageScale);
                }
                else
                {
                    offset = 0;
                }
                this.offsetX = offset;
                // The shrunken page is centred vertically; for a height of 792 and scale 0.8095
                // the offset is 792 × 0.1905 / 2 = 75.4.
                this.offsetY = this.PageHeight * (1 - this.PageScale) / 2;
                string str = MD.B(16708);
                object[] pageScale = new object[] { this.PageScale, this.offsetX, this.offsetY, this.PageWidth, this.PageHeight, balloonMargin };
                logger.Debug(str, pageScale);
            }

            /// <summary>
            /// Decides whether the view reserves a balloon column. Any comment means yes right
            /// away. Otherwise it checks whether the rendered first page in the active pane is
            /// wider than the page setup width. COM errors and other errors are logged and give
            /// false. Every COM object obtained is released in the outer finally, including when a
            /// return happens early.
            /// </summary>
            private bool HasBalloonArea(Document document, Logger logger)
            {
                Stopwatch stopwatch = Stopwatch.StartNew();
                Comments comments = null;
                try
                {
                    comments = document.Comments;
                    int count = comments.Count;
                    if (count > 0)
                    {
                        logger.Debug(MD.B(17000), new object[] { count, stopwatch.ElapsedMilliseconds });
                        return true;
                    }
                }
                finally
                {
                    if (comments != null)
                    {
                        Marshal.FinalReleaseComObject(comments);
                    }
                }
                Window window = null;
                Pane pane = null;
                Pages pages = null;
                Page firstPage = null;
                Paragraphs paragraphs = null;
                int pageCount;
                try
                {
                    try
                    {
                        window = document.ActiveWindow;
                        pane = window.ActivePane;
                        pages = pane.Pages;
                        pageCount = pages.Count;
                        // A pane with no pages has no layout to measure, so the result is false.
                        if (pageCount != 0)
                        {
                            // PageScroll takes Down and Up counts by ref; this scrolls down one
                            // page and up none before the first page is read.
                            object down = 1;
                            object up = 0;
                            pane.PageScroll(ref down, ref up);
                            try
                            {
                                firstPage = pages[1];
                            }
                            catch (COMException ex)
                            {
                                if (ex.ErrorCode != PageNotAvailableError)
                                {
                                    throw;
                                }
                                else
                                {
                                    logger.Debug(MD.B(17244), new object[0]);
                                    // A random GUID file name under TempFilePath gives a throwaway
                                    // export target, and it is deleted in the finally whether or
                                    // not the export succeeds.
                                    string tempFilePath = A.TempFilePath;
                                    Guid guid = Guid.NewGuid();
                                    string str = Path.Combine(tempFilePath, guid.ToString(MD.B(5520)));
                                    try
                                    {
                                        // Exporting page 1 makes Word lay out the document; after
                                        // that the first page is read again.
                                        WordDocument.ExportPdf(document, str, 1, new ConvertOptions());
                                    }
                                    finally
                                    {
                                        File.Delete(str);
                                    }
                                    try
                                    {
                                        firstPage = pages[1];
                                    }
                                    catch (COMException retryException)
                                    {
                                        if (retryException.ErrorCode != PageNotAvailableError)
                                        {
                                            throw;
                                        }
                                        else
                                        {
                                            logger.Debug(MD.B(17452), new object[0]);
                                            try
                                            {
                                                // As a second attempt, only the last page is
                                                // exported, which lays out the document up to its
                                                // end; the third read of pages[1] is not guarded and
                                                // can throw to the outer catch.
                                                WordDocument.ExportPdf(document, str, pageCount, new ConvertOptions());
                                            }
                                            finally
                                            {
                                                File.Delete(str);
                                            }
                                            firstPage = pages[1];
                                        }
                                    }
                                }
                            }
                            // Width of the first page as rendered in the pane, including any
                            // balloon area.
                            int width = firstPage.Width;
                            // With an undefined document-wide page width, the width is taken from
                            // the section of the first paragraph whose end falls on page 1. If no
                            // such paragraph exists, the loop ends and control falls through to
                            // the final return of false.
                            if (!this.IsValidPageSetup)
                            {
                                paragraphs = document.Paragraphs;
                                foreach (Paragraph paragraph in paragraphs)
                                {
                                    Range range = null;
                                    PageSetup pageSetup = null;
                                    try
                                    {
                                        range = paragraph.Range;
                                        int pageNumber = (int)range.Information[WdInformation.wdActiveEndPageNumber];
                                        if (pageNumber == 1)
                                        {
                                            pageSetup = range.PageSetup;
                                            // Adding 0.5 before the ceiling gives a margin for
                                            // small rounding differences: a setup width of 612
                                            // gives 613, so a rendered width of 612 or 613 counts
                                            // as no balloon area while 792 counts as one.
                                            double pageWidth = Math.Ceiling(pageSetup.PageWidth + 0.5);
                                            bool flag = pageWidth < (double)width;
                                            logger.Debug(MD.B(17938), new object[] { flag, pageWidth, width, stopwatch.ElapsedMilliseconds });
                                            return flag;
                                        }
                                    }
                                    finally
                                    {
                                        if (pageSetup != null)
                                        {
                                            Marshal.FinalReleaseComObject(pageSetup);
                                        }
                                        if (range != null)
                                        {
                                            Marshal.FinalReleaseComObject(range);
                                        }
                                        Marshal.FinalReleaseComObject(paragraph);
                                    }
                                }
                            }
                            else
                            {
                                // Same margin as above, applied to the document-wide page width:
                                // 612 becomes 613, compared against the rendered first-page width.
                                double setupWidth = Math.Ceiling(this.PageWidth + 0.5);
                                bool flag1 = setupWidth < (double)width;
                                logger.Debug(MD.B(17686), new object[] { flag1, setupWidth, width, stopwatch.ElapsedMilliseconds });
                                return flag1;
                            }
                        }
                        else
                        {
                            logger.Debug(MD.B(17117), new object[] { stopwatch.ElapsedMilliseconds });
                            return false;
                        }
                    }
                    catch (COMException comException)
                    {
                        logger.Warn(MD.B(18196), new object[] { comException.ErrorCode, comException.Message });
                        return false;
                    }
                    catch (Exception exception)
                    {
                        logger.Warn(MD.B(18273), new object[] { exception.Message });
                        return false;
                    }
                }
                finally
                {
                    if (window != null)
                    {
                        Marshal.FinalReleaseComObject(window);
                    }
                    if (pane != null)
                    {
                        Marshal.FinalReleaseComObject(pane);
                    }
                    if (pages != null)
                    {
                        Marshal.FinalReleaseComObject(pages);
                    }
                    if (firstPage != null)
                    {
                        Marshal.FinalReleaseComObject(firstPage);
                    }
                    if (paragraphs != null)
                    {
                        Marshal.FinalReleaseComObject(paragraphs);
                    }
                }
                // Reached only when page setup was invalid and no paragraph ended on page 1; no
                // balloon area is assumed.
                logger.Debug(MD.B(18338), new object[] { stopwatch.ElapsedMilliseconds });
                return false;
            }
        }
    }
}
