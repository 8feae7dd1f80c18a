// Stands in for Word (see Seam.cs): opens .docx files with DocumentFormat.OpenXml, one page per page break; a page is
// its paragraphs' text. SaveAs and ExportAsFixedFormat write the whole document or the pages asked as PDF.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Word;
using WordRange = Microsoft.Office.Interop.Word.Range;

namespace MSOStandIn
{
    internal class WordApplication : Application, AutoCorrect
    {
        public Documents Documents { get; } = new WordDocuments();
        public AutoCorrect AutoCorrect => this;
        public bool DisplayAutoCorrectOptions { get; set; }
        public Options Options { get; } = new WordOptions();
        public bool Visible { get; set; }
        public bool ScreenUpdating { get; set; }
        public bool PrintPreview { get; set; }
        public bool DisplayRecentFiles { get; set; }
        public WdAlertLevel DisplayAlerts { get; set; }
        public bool ShowVisualBasicEditor { get; set; }
        public bool DisplayDocumentInformationPanel { get; set; }
        public bool ShowStylePreviews { get; set; }
        public bool RestrictLinkedStyles { get; set; }

        public void Quit(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument)
        {
        }

        // Not called by MSOConversionCmd.
        public object WordBasic => throw new NotImplementedException();
        public string Version => throw new NotImplementedException();
        public string Build => throw new NotImplementedException();
        public string ActivePrinter { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public MsoAutomationSecurity AutomationSecurity { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public float MillimetersToPoints(float Millimeters) => throw new NotImplementedException();
        public Document CompareDocuments(Document OriginalDocument, Document RevisedDocument, WdCompareDestination Destination, WdGranularity Granularity,
            bool CompareFormatting, bool CompareCaseChanges, bool CompareWhitespace, bool CompareTables, bool CompareHeaders, bool CompareFootnotes,
            bool CompareTextboxes, bool CompareFields, bool CompareComments, bool CompareMoves, string RevisedAuthor, bool IgnoreAllComparisonWarnings)
            => throw new NotImplementedException();
    }

    internal class WordOptions : Options
    {
        public bool EnableSound { get; set; }
        public bool UpdateLinksAtOpen { get; set; }
        public bool PrintProperties { get; set; }
        public bool UpdateLinksAtPrint { get; set; }
        public bool SaveNormalPrompt { get; set; }
        public bool CheckSpellingAsYouType { get; set; }
        public bool CheckGrammarAsYouType { get; set; }
        public bool BackgroundOpen { get; set; }
        public bool WarnBeforeSavingPrintingSendingMarkup { get; set; }
        public bool ShowFormatError { get; set; }
        public bool ShowDevTools { get; set; }
        public bool EnableLivePreview { get; set; }
        public bool DoNotPromptForConvert { get; set; }
        public bool UpdateFieldsAtPrint { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public bool PrintFieldCodes { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
    }

    internal class WordDocuments : List<Document>, Documents
    {
        public Document Open(ref object FileName, ref object ConfirmConversions, ref object ReadOnly, ref object AddToRecentFiles,
            ref object PasswordDocument, ref object PasswordTemplate, ref object Revert, ref object WritePasswordDocument,
            ref object WritePasswordTemplate, ref object Format, ref object Encoding, ref object Visible, ref object OpenAndRepair,
            ref object DocumentDirection, ref object NoEncodingDialog, ref object XMLTransform)
        {
            // The file is read as .docx through OpenXml, and ConfirmConversions, PasswordDocument,
            // Format and the rest are ignored, whereas Word also opens other formats such as .doc
            // or .rtf and applies those arguments.
            var document = new WordDocument((string)FileName);
            Add(document);
            return document;
        }
    }

    internal class WordDocument : Document
    {
        private readonly List<List<string>> pages;

        internal WordDocument(string path)
        {
            pages = OpenXmlPages.Word(path);
        }

        public bool Saved { get; set; }

        public void Close(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument)
        {
        }

        public void SaveAs(ref object FileName, ref object FileFormat, ref object LockComments, ref object Password, ref object AddToRecentFiles,
            ref object WritePassword, ref object ReadOnlyRecommended, ref object EmbedTrueTypeFonts, ref object SaveNativePictureFormat,
            ref object SaveFormsData, ref object SaveAsAOCELetter, ref object Encoding, ref object InsertLineBreaks, ref object AllowSubstitutions,
            ref object LineEnding, ref object AddBiDiMarks)
        {
            // FileFormat is ignored and the whole document is always written as PDF, where Word
            // saves in the format given.
            StandInOffice.ExportPdf((string)FileName, pages, 1, pages.Count);
        }

        public void ExportAsFixedFormat(string OutputFileName, WdExportFormat ExportFormat, bool OpenAfterExport, WdExportOptimizeFor OptimizeFor,
            WdExportRange Range, int From, int To, WdExportItem Item, bool IncludeDocProps, bool KeepIRM, WdExportCreateBookmarks CreateBookmarks,
            bool DocStructureTags, bool BitmapMissingFonts, bool UseISO19005_1, ref object FixedFormatExtClassPtr)
        {
            // Only wdExportFromTo narrows the pages, so wdExportCurrentPage and wdExportSelection
            // export the whole document here, where Word exports just that page or selection;
            // ExportFormat is ignored, so wdExportFormatXPS still gives PDF.
            bool fromTo = Range == WdExportRange.wdExportFromTo;
            StandInOffice.ExportPdf(OutputFileName, pages, fromTo ? From : 1, fromTo ? To : pages.Count);
        }

        // Not called by MSOConversionCmd.
        public StoryRanges StoryRanges => throw new NotImplementedException();
        public Comments Comments => throw new NotImplementedException();
        public Sections Sections => throw new NotImplementedException();
        public Paragraphs Paragraphs => throw new NotImplementedException();
        public Tables Tables => throw new NotImplementedException();
        public Shapes Shapes => throw new NotImplementedException();
        public Revisions Revisions => throw new NotImplementedException();
        public bool HasPassword => throw new NotImplementedException();
        public WdProtectionType ProtectionType => throw new NotImplementedException();
        public Window ActiveWindow => throw new NotImplementedException();
        public PageSetup PageSetup { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public InlineShapes InlineShapes => throw new NotImplementedException();
        public bool TrackRevisions { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public SignatureSet Signatures => throw new NotImplementedException();
        public bool Final { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public void Save() => throw new NotImplementedException();
        public WordRange Range(ref object Start, ref object End) => throw new NotImplementedException();
        public int ComputeStatistics(WdStatistic Statistic, ref object IncludeFootnotesAndEndnotes) => throw new NotImplementedException();
    }
}
