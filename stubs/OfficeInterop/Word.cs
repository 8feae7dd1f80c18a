// Stands in for the Microsoft.Office.Interop.Word primary interop assembly (not served): the Word types and
// members that 011 (MsOfficeConverter) and 005 (MSOConversionCmd) call and that 011's own copy
// (AlvaTor-MsOfficeConverter/.../Microsoft.Office.Interop.Word.cs) does not hold. Declared as the interop
// types are: ComImport dispatch interfaces with the Word type library's Guids and DispIds.
using System.Collections;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Word
{
    [ComImport, Guid("00020970-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface _Application
    {
        Documents Documents { [DispId(6)] get; }
        object WordBasic { [DispId(7)] get; }
        AutoCorrect AutoCorrect { [DispId(11)] get; }
        bool Visible { [DispId(23)] get; [DispId(23)] set; }
        string Version { [DispId(24)] get; }
        bool ScreenUpdating { [DispId(26)] get; [DispId(26)] set; }
        bool PrintPreview { [DispId(27)] get; [DispId(27)] set; }
        string Build { [DispId(47)] get; }
        string ActivePrinter { [DispId(66)] get; [DispId(66)] set; }
        bool DisplayRecentFiles { [DispId(81)] get; [DispId(81)] set; }
        Options Options { [DispId(93)] get; }
        WdAlertLevel DisplayAlerts { [DispId(94)] get; [DispId(94)] set; }
        bool ShowVisualBasicEditor { [DispId(104)] get; [DispId(104)] set; }
        MsoAutomationSecurity AutomationSecurity { [DispId(400)] get; [DispId(400)] set; }
        bool DisplayDocumentInformationPanel { [DispId(460)] get; [DispId(460)] set; }
        bool ShowStylePreviews { [DispId(476)] get; [DispId(476)] set; }
        bool RestrictLinkedStyles { [DispId(477)] get; [DispId(477)] set; }

        [DispId(883)]
        float MillimetersToPoints(float Millimeters);

        /// <summary>
        /// The interop marks these three ref arguments optional, but here each call must pass all
        /// of them. As a COM call, it may still leave out the ref keyword.
        /// </summary>
        [DispId(1105)]
        void Quit(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument);

        /// <summary>
        /// All sixteen arguments are required here, while most of them have defaults in the
        /// interop.
        /// </summary>
        [DispId(590)]
        Document CompareDocuments(Document OriginalDocument, Document RevisedDocument, WdCompareDestination Destination, WdGranularity Granularity,
            bool CompareFormatting, bool CompareCaseChanges, bool CompareWhitespace, bool CompareTables, bool CompareHeaders, bool CompareFootnotes,
            bool CompareTextboxes, bool CompareFields, bool CompareComments, bool CompareMoves, string RevisedAuthor, bool IgnoreAllComparisonWarnings);
    }

    [ComImport, Guid("00020970-0000-0000-C000-000000000046"), CoClass(typeof(ApplicationClass))]
    public interface Application : _Application
    {
    }

    /// <summary>
    /// No members and no interface here, unlike the interop class, which implements _Application.
    /// Calls go through the Application interface.
    /// </summary>
    [ComImport, Guid("000209FF-0000-0000-C000-000000000046"), ClassInterface(ClassInterfaceType.None)]
    public class ApplicationClass
    {
    }

    [ComImport, Guid("0002096B-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface _Document
    {
        StoryRanges StoryRanges { [DispId(7)] get; }
        Comments Comments { [DispId(8)] get; }
        Sections Sections { [DispId(9)] get; }
        Paragraphs Paragraphs { [DispId(10)] get; }
        Tables Tables { [DispId(16)] get; }
        Shapes Shapes { [DispId(22)] get; }
        Revisions Revisions { [DispId(26)] get; }
        bool Saved { [DispId(40)] get; [DispId(40)] set; }
        bool HasPassword { [DispId(48)] get; }
        WdProtectionType ProtectionType { [DispId(51)] get; }
        Window ActiveWindow { [DispId(52)] get; }
        PageSetup PageSetup { [DispId(1101)] get; set; }
        InlineShapes InlineShapes { [DispId(56)] get; }
        bool TrackRevisions { [DispId(60)] get; [DispId(60)] set; }
        SignatureSet Signatures { [DispId(444)] get; }
        bool Final { [DispId(467)] get; [DispId(467)] set; }

        [DispId(1105)]
        void Close(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument);

        [DispId(108)]
        void Save();

        /// <summary>
        /// Start and End are optional in the interop, where Range() with no arguments gives the
        /// whole main story. Here both must be passed.
        /// </summary>
        [DispId(2000)]
        Range Range(ref object Start, ref object End);

        [DispId(82)]
        int ComputeStatistics(WdStatistic Statistic, ref object IncludeFootnotesAndEndnotes);

        [DispId(376)]
        void SaveAs(ref object FileName, ref object FileFormat, ref object LockComments, ref object Password, ref object AddToRecentFiles,
            ref object WritePassword, ref object ReadOnlyRecommended, ref object EmbedTrueTypeFonts, ref object SaveNativePictureFormat,
            ref object SaveFormsData, ref object SaveAsAOCELetter, ref object Encoding, ref object InsertLineBreaks, ref object AllowSubstitutions,
            ref object LineEnding, ref object AddBiDiMarks);

        /// <summary>
        /// Only OutputFileName and ExportFormat are required in the interop; this stub makes all
        /// fifteen arguments required.
        /// </summary>
        [DispId(535)]
        void ExportAsFixedFormat(string OutputFileName, WdExportFormat ExportFormat, bool OpenAfterExport, WdExportOptimizeFor OptimizeFor,
            WdExportRange Range, int From, int To, WdExportItem Item, bool IncludeDocProps, bool KeepIRM, WdExportCreateBookmarks CreateBookmarks,
            bool DocStructureTags, bool BitmapMissingFonts, bool UseISO19005_1, ref object FixedFormatExtClassPtr);
    }

    [ComImport, Guid("0002096B-0000-0000-C000-000000000046")]
    public interface Document : _Document
    {
    }

    /// <summary>The Information(Type) property of a Range, as the C# copy of Range holds it (see README).</summary>
    [ComImport, Guid("5C7B4E1A-2D43-4F0B-9E83-6A1B7C0D2E91"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface RangeInformation
    {
        object this[WdInformation Type] { [DispId(313)] get; }
    }

    [ComImport, Guid("00020962-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Window
    {
        Pane ActivePane { [DispId(2)] get; }
        View View { [DispId(18)] get; }

        [DispId(100)]
        void Activate();
    }

    [ComImport, Guid("00020965-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface View
    {
        bool ShowFieldCodes { [DispId(7)] get; [DispId(7)] set; }
        bool ShowComments { [DispId(39)] get; [DispId(39)] set; }
        WdRevisionsMode RevisionsMode { [DispId(46)] get; [DispId(46)] set; }
        float RevisionsBalloonWidth { [DispId(47)] get; [DispId(47)] set; }
        WdRevisionsBalloonWidthType RevisionsBalloonWidthType { [DispId(48)] get; [DispId(48)] set; }
        WdRevisionsBalloonMargin RevisionsBalloonSide { [DispId(49)] get; [DispId(49)] set; }
        WdRevisionsMode MarkupMode { [DispId(54)] get; [DispId(54)] set; }
    }

    [ComImport, Guid("0002098C-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface StoryRanges : IEnumerable
    {
        [DispId(-4)]
        new IEnumerator GetEnumerator();
    }

    [ComImport, Guid("00020980-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Revisions : IEnumerable
    {
        int Count { [DispId(1)] get; }

        [DispId(-4)]
        new IEnumerator GetEnumerator();

        [DispId(101)]
        void AcceptAll();

        [DispId(102)]
        void RejectAll();
    }

    [ComImport, Guid("0002099F-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Shapes : IEnumerable
    {
        [DispId(-4)]
        new IEnumerator GetEnumerator();
    }

    [ComImport, Guid("000209A0-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Shape
    {
        float Height { [DispId(105)] get; [DispId(105)] set; }
        float Left { [DispId(106)] get; [DispId(106)] set; }
        MsoTriState LockAspectRatio { [DispId(107)] get; [DispId(107)] set; }
        PictureFormat PictureFormat { [DispId(109)] get; }
        float Top { [DispId(113)] get; [DispId(113)] set; }
        Microsoft.Office.Core.MsoShapeType Type { [DispId(114)] get; }
        float Width { [DispId(116)] get; [DispId(116)] set; }
        int LockAnchor { [DispId(205)] get; [DispId(205)] set; }

        [DispId(20)]
        void ScaleHeight(float Factor, MsoTriState RelativeToOriginalSize, ref object Scale);

        [DispId(21)]
        void ScaleWidth(float Factor, MsoTriState RelativeToOriginalSize, ref object Scale);

        /// <summary>
        /// Replace is optional in the interop, but here a value must be passed.
        /// </summary>
        [DispId(11)]
        void Select(ref object Replace);
    }

    [ComImport, Guid("000209B5-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ShapeRange
    {
    }

    [ComImport, Guid("0002095A-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Sections : IEnumerable
    {
        [DispId(-4)]
        new IEnumerator GetEnumerator();
    }

    [ComImport, Guid("00020959-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Section
    {
        Range Range { [DispId(0)] get; }
        PageSetup PageSetup { [DispId(1101)] get; set; }
        HeadersFooters Headers { [DispId(121)] get; }
        HeadersFooters Footers { [DispId(122)] get; }
    }

    [ComImport, Guid("0002094D-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Tables : IEnumerable
    {
        [DispId(200)]
        Table Add(Range Range, int NumRows, int NumColumns, [Optional] ref object DefaultTableBehavior, [Optional] ref object AutoFitBehavior);
    }

    [ComImport, Guid("00020951-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Table
    {
        Range Range { [DispId(0)] get; }
        Columns Columns { [DispId(100)] get; }

        [DispId(17)]
        Cell Cell(int Row, int Column);
    }

    [ComImport, Guid("00020952-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Font
    {
        int Bold { [DispId(130)] get; [DispId(130)] set; }
        int Italic { [DispId(131)] get; [DispId(131)] set; }
        WdUnderline Underline { [DispId(140)] get; [DispId(140)] set; }
        int StrikeThrough { [DispId(135)] get; [DispId(135)] set; }
        int Outline { [DispId(138)] get; [DispId(138)] set; }
        int Emboss { [DispId(139)] get; [DispId(139)] set; }
        int Engrave { [DispId(151)] get; [DispId(151)] set; }
        float Size { [DispId(141)] get; [DispId(141)] set; }
        string Name { [DispId(142)] get; [DispId(142)] set; }
        WdColor Color { [DispId(159)] get; [DispId(159)] set; }

        [DispId(1002)]
        void Reset();
    }

    [ComImport, Guid("00020953-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ParagraphFormat
    {
        WdParagraphAlignment Alignment { [DispId(101)] get; [DispId(101)] set; }
    }

    /// <summary>
    /// Only one of Word's information kinds is named here. Others can still be cast from an
    /// integer; they just have no name.
    /// </summary>
    public enum WdInformation { wdActiveEndPageNumber = 3 }

    public enum WdRevisionType
    {
        wdNoRevision = 0, wdRevisionInsert = 1, wdRevisionDelete = 2, wdRevisionProperty = 3, wdRevisionParagraphNumber = 4,
        wdRevisionDisplayField = 5, wdRevisionReconcile = 6, wdRevisionConflict = 7, wdRevisionStyle = 8, wdRevisionReplace = 9,
        wdRevisionParagraphProperty = 10, wdRevisionTableProperty = 11, wdRevisionSectionProperty = 12, wdRevisionStyleDefinition = 13,
        wdRevisionMovedFrom = 14, wdRevisionMovedTo = 15, wdRevisionCellInsertion = 16, wdRevisionCellDeletion = 17, wdRevisionCellMerge = 18
    }

    public enum WdStoryType { wdMainTextStory = 1 }

    public enum WdFieldType
    {
        wdFieldRef = 3, wdFieldSequence = 12, wdFieldTOC = 13, wdFieldSubject = 16, wdFieldPrintDate = 23, wdFieldFileName = 29,
        wdFieldAsk = 38, wdFieldFillIn = 39, wdFieldMergeField = 59, wdFieldDocProperty = 85
    }

    public enum WdInlineShapeType { wdInlineShapeEmbeddedOLEObject = 1, wdInlineShapePicture = 3 }

    public enum WdRevisionsMode { wdBalloonRevisions = 0, wdInLineRevisions = 1, wdMixedRevisions = 2 }

    public enum WdRevisionsBalloonWidthType { wdBalloonWidthPercent = 0, wdBalloonWidthPoints = 1 }

    public enum WdRevisionsBalloonMargin { wdLeftMargin = 0, wdRightMargin = 1 }

    public enum WdProtectionType { wdNoProtection = -1, wdAllowOnlyRevisions = 0, wdAllowOnlyComments = 1, wdAllowOnlyFormFields = 2, wdAllowOnlyReading = 3 }

    public enum WdStatistic { wdStatisticPages = 2 }

    /// <summary>
    /// Two of Word's save formats are named; wdFormatDocument and the rest are not.
    /// </summary>
    public enum WdSaveFormat { wdFormatXMLDocument = 12, wdFormatPDF = 17 }

    public enum WdSaveOptions { wdPromptToSaveChanges = -2, wdSaveChanges = -1, wdDoNotSaveChanges = 0 }

    public enum WdExportFormat { wdExportFormatPDF = 17, wdExportFormatXPS = 18 }

    public enum WdExportOptimizeFor { wdExportOptimizeForPrint = 0, wdExportOptimizeForOnScreen = 1 }

    public enum WdExportRange { wdExportAllDocument = 0, wdExportSelection = 1, wdExportCurrentPage = 2, wdExportFromTo = 3 }

    public enum WdExportItem { wdExportDocumentContent = 0, wdExportDocumentWithMarkup = 7 }

    public enum WdExportCreateBookmarks { wdExportCreateNoBookmarks = 0, wdExportCreateHeadingBookmarks = 1, wdExportCreateWordBookmarks = 2 }

    public enum WdAlertLevel { wdAlertsAll = -1, wdAlertsMessageBox = -2, wdAlertsNone = 0 }

    public enum WdCompareDestination { wdCompareDestinationOriginal = 0, wdCompareDestinationRevised = 1, wdCompareDestinationNew = 2 }

    public enum WdGranularity { wdGranularityCharLevel = 0, wdGranularityWordLevel = 1 }

    /// <summary>
    /// Left, center and right only; justify and the other alignments are not named here.
    /// </summary>
    public enum WdParagraphAlignment { wdAlignParagraphLeft = 0, wdAlignParagraphCenter = 1, wdAlignParagraphRight = 2 }

    public enum WdUnderline { wdUnderlineNone = 0, wdUnderlineSingle = 1 }

    /// <summary>
    /// Two of Word's colors are named; any other color needs an integer cast to WdColor.
    /// </summary>
    public enum WdColor { wdColorAutomatic = -16777216, wdColorBlack = 0 }
}
