// Stands in for the Microsoft.Office.Interop.Excel primary interop assembly (not served): the Excel types that
// 011 and 005 call, except the four that 005 holds its own copies of (_Application, Workbooks, Range: see
// ExcelOwn.cs; AutoCorrect: 005's copy serves both). ComImport dispatch interfaces with Excel's Guids and DispIds.
using System.Collections;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Excel
{
    [ComImport, Guid("000208D5-0000-0000-C000-000000000046"), CoClass(typeof(ApplicationClass))]
    public interface Application : _Application
    {
    }

    /// <summary>
    /// ApplicationClass has no members and implements no interface here, unlike the interop class,
    /// which implements _Application. Calls reach Excel only through the Application interface,
    /// whose CoClass attribute lets new Application() create this class.
    /// </summary>
    [ComImport, Guid("00024500-0000-0000-C000-000000000046"), ClassInterface(ClassInterfaceType.None)]
    public class ApplicationClass
    {
    }

    [ComImport, Guid("000208DA-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface _Workbook
    {
        Application Application { [DispId(148)] get; }
        Sheets Charts { [DispId(121)] get; }
        Sheets Sheets { [DispId(485)] get; }
        Sheets Worksheets { [DispId(494)] get; }
        string FullName { [DispId(289)] get; }
        bool HasPassword { [DispId(290)] get; }
        bool Saved { [DispId(298)] get; [DispId(298)] set; }
        bool Final { [DispId(1837)] get; [DispId(1837)] set; }
        SignatureSet Signatures { [DispId(1828)] get; }

        /// <summary>
        /// Close needs all three arguments here, while the interop marks them optional. A call
        /// written against this stub must pass each one, with Type.Missing where no value is meant.
        /// </summary>
        [DispId(277)]
        void Close(object SaveChanges, object Filename, object RouteWorkbook);

        /// <summary>
        /// All twelve arguments are required here. The interop makes them optional and gives
        /// AccessMode a default of xlNoChange.
        /// </summary>
        [DispId(1925)]
        void SaveAs(object Filename, object FileFormat, object Password, object WriteResPassword, object ReadOnlyRecommended, object CreateBackup,
            XlSaveAsAccessMode AccessMode, object ConflictResolution, object AddToMru, object TextCodepage, object TextVisualLayout, object Local);

        [DispId(2493)]
        void ExportAsFixedFormat(XlFixedFormatType Type, object Filename, object Quality, object IncludeDocProperties, object IgnorePrintAreas,
            object From, object To, object OpenAfterPublish, object FixedFormatExtClassPtr);
    }

    [ComImport, Guid("000208DA-0000-0000-C000-000000000046")]
    public interface Workbook : _Workbook
    {
    }

    [ComImport, Guid("000208D8-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface _Worksheet
    {
        dynamic Parent { [DispId(150)] get; }
        string Name { [DispId(110)] get; [DispId(110)] set; }
        int Index { [DispId(486)] get; }
        XlSheetVisibility Visible { [DispId(558)] get; [DispId(558)] set; }
        bool ProtectContents { [DispId(292)] get; }
        bool DisplayPageBreaks { [DispId(1419)] get; [DispId(1419)] set; }
        PageSetup PageSetup { [DispId(998)] get; }
        Shapes Shapes { [DispId(1377)] get; }
        Hyperlinks Hyperlinks { [DispId(1393)] get; }
        Range UsedRange { [DispId(412)] get; }

        [DispId(304)]
        void Activate();

        [DispId(285)]
        void Unprotect(object Password);

        [DispId(197)]
        Range get_Range(object Cell1, [Optional] object Cell2);

        [DispId(2493)]
        void ExportAsFixedFormat(XlFixedFormatType Type, object Filename, object Quality, object IncludeDocProperties, object IgnorePrintAreas,
            object From, object To, object OpenAfterPublish, object FixedFormatExtClassPtr);
    }

    [ComImport, Guid("000208D8-0000-0000-C000-000000000046")]
    public interface Worksheet : _Worksheet
    {
    }

    [ComImport, Guid("000208D6-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface _Chart
    {
        string Name { [DispId(110)] get; [DispId(110)] set; }
        int Index { [DispId(486)] get; }
        XlSheetVisibility Visible { [DispId(558)] get; [DispId(558)] set; }
        ChartArea ChartArea { [DispId(80)] get; }
        PageSetup PageSetup { [DispId(998)] get; }
        Shapes Shapes { [DispId(1377)] get; }
        Hyperlinks Hyperlinks { [DispId(1393)] get; }

        [DispId(551)]
        void Copy(object Before, object After);

        /// <summary>
        /// The interop gives these three arguments defaults (xlScreen, xlPicture, xlScreen), but
        /// here each one must be passed.
        /// </summary>
        [DispId(213)]
        void CopyPicture(XlPictureAppearance Appearance, XlCopyPictureFormat Format, XlPictureAppearance Size);

        [DispId(1670)]
        bool Export(object Filename, object FilterName, object Interactive);

        [DispId(2493)]
        void ExportAsFixedFormat(XlFixedFormatType Type, object Filename, object Quality, object IncludeDocProperties, object IgnorePrintAreas,
            object From, object To, object OpenAfterPublish, object FixedFormatExtClassPtr);
    }

    [ComImport, Guid("000208D6-0000-0000-C000-000000000046")]
    public interface Chart : _Chart
    {
    }

    [ComImport, Guid("000208D7-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Sheets : IEnumerable
    {
        int Count { [DispId(118)] get; }
        object this[object Index] { [DispId(170)] get; }

        [DispId(181)]
        object Add(object Before, object After, object Count, object Type);
    }

    [ComImport, Guid("0002443A-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Shapes : IEnumerable
    {
        int Count { [DispId(118)] get; }
    }

    [ComImport, Guid("00024439-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Shape
    {
        int ID { [DispId(570)] get; }
        string Name { [DispId(110)] get; [DispId(110)] set; }
        MsoShapeType Type { [DispId(108)] get; }
        float Left { [DispId(127)] get; [DispId(127)] set; }
        float Top { [DispId(126)] get; [DispId(126)] set; }
        float Width { [DispId(122)] get; [DispId(122)] set; }
        float Height { [DispId(123)] get; [DispId(123)] set; }

        [DispId(551)]
        void Copy();
    }

    [ComImport, Guid("000208B4-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface PageSetup
    {
        double LeftMargin { [DispId(999)] get; [DispId(999)] set; }
        double RightMargin { [DispId(1000)] get; [DispId(1000)] set; }
        double TopMargin { [DispId(1001)] get; [DispId(1001)] set; }
        double BottomMargin { [DispId(1002)] get; [DispId(1002)] set; }
        string LeftHeader { [DispId(1017)] get; [DispId(1017)] set; }
        string CenterHeader { [DispId(1010)] get; [DispId(1010)] set; }
        string RightHeader { [DispId(1026)] get; [DispId(1026)] set; }
        string LeftFooter { [DispId(1016)] get; [DispId(1016)] set; }
        string CenterFooter { [DispId(1009)] get; [DispId(1009)] set; }
        string RightFooter { [DispId(1025)] get; [DispId(1025)] set; }
        object FitToPagesTall { [DispId(1012)] get; [DispId(1012)] set; }
        object FitToPagesWide { [DispId(1013)] get; [DispId(1013)] set; }
        object Zoom { [DispId(663)] get; [DispId(663)] set; }
        XlPageOrientation Orientation { [DispId(134)] get; [DispId(134)] set; }
        XlPaperSize PaperSize { [DispId(1007)] get; [DispId(1007)] set; }
        string PrintArea { [DispId(1019)] get; [DispId(1019)] set; }
        bool PrintGridlines { [DispId(1020)] get; [DispId(1020)] set; }
        Pages Pages { [DispId(2470)] get; }
    }

    [ComImport, Guid("00024485-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Pages
    {
        int Count { [DispId(118)] get; }
    }

    [ComImport, Guid("00024430-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Hyperlinks : IEnumerable
    {
        int Count { [DispId(118)] get; }
    }

    [ComImport, Guid("00024431-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Hyperlink
    {
        string Address { [DispId(236)] get; [DispId(236)] set; }
        string SubAddress { [DispId(1471)] get; [DispId(1471)] set; }
    }

    [ComImport, Guid("000208CC-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ChartArea
    {
        double Left { [DispId(127)] get; [DispId(127)] set; }
        double Top { [DispId(126)] get; [DispId(126)] set; }
        double Width { [DispId(122)] get; [DispId(122)] set; }
        double Height { [DispId(123)] get; [DispId(123)] set; }
    }

    [ComImport, Guid("00020892-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Windows : IEnumerable
    {
        Window this[object Index] { [DispId(170)] get; }
    }

    [ComImport, Guid("00020893-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Window
    {
        XlWindowView View { [DispId(1194)] get; [DispId(1194)] set; }
    }

    public enum XlCalculation { xlCalculationAutomatic = -4105, xlCalculationManual = -4135, xlCalculationSemiautomatic = 2 }

    public enum XlCorruptLoad { xlNormalLoad = 0, xlRepairFile = 1, xlExtractData = 2 }

    public enum XlSheetVisibility { xlSheetVisible = -1, xlSheetHidden = 0, xlSheetVeryHidden = 2 }

    /// <summary>
    /// Only two of Excel's sheet types are named here; the dialog and macro sheet values are not.
    /// Sheets.Add with such a type needs an integer cast to XlSheetType.
    /// </summary>
    public enum XlSheetType { xlChart = -4109, xlWorksheet = -4167 }

    public enum XlFixedFormatType { xlTypePDF = 0, xlTypeXPS = 1 }

    public enum XlPictureAppearance { xlScreen = 1, xlPrinter = 2 }

    public enum XlCopyPictureFormat { xlBitmap = 2, xlPicture = -4147 }

    public enum XlWindowView { xlNormalView = 1, xlPageBreakPreview = 2, xlPageLayoutView = 3 }

    public enum XlPageOrientation { xlPortrait = 1, xlLandscape = 2 }

    /// <summary>
    /// Only one of Excel's file formats is named here. C# still converts any other integer to
    /// XlFileFormat by cast; that value just has no name.
    /// </summary>
    public enum XlFileFormat { xlOpenXMLWorkbook = 51 }

    public enum XlSaveAsAccessMode { xlNoChange = 1, xlShared = 2, xlExclusive = 3 }

    public enum XlSaveConflictResolution { xlUserResolution = 1, xlLocalSessionChanges = 2, xlOtherSessionChanges = 3 }

    public enum XlFindLookIn { xlFormulas = -4123, xlComments = -4144, xlValues = -4163 }

    public enum XlSearchDirection { xlNext = 1, xlPrevious = 2 }

    public enum XlReferenceStyle { xlA1 = 1, xlR1C1 = -4150 }

    public enum XlCellType { xlCellTypeFormulas = -4123 }

    public enum XlPaperSize
    {
        xlPaperLetter = 1, xlPaperLetterSmall = 2, xlPaperTabloid = 3, xlPaperLedger = 4, xlPaperLegal = 5, xlPaperStatement = 6,
        xlPaperExecutive = 7, xlPaperA3 = 8, xlPaperA4 = 9, xlPaperA4Small = 10, xlPaperA5 = 11, xlPaperB4 = 12, xlPaperB5 = 13,
        xlPaperFolio = 14, xlPaperQuarto = 15, xlPaper10x14 = 16, xlPaper11x17 = 17, xlPaperNote = 18, xlPaperEnvelope9 = 19,
        xlPaperEnvelope10 = 20, xlPaperEnvelope11 = 21, xlPaperEnvelope12 = 22, xlPaperEnvelope14 = 23, xlPaperCsheet = 24,
        xlPaperDsheet = 25, xlPaperEsheet = 26, xlPaperEnvelopeDL = 27, xlPaperEnvelopeC5 = 28, xlPaperEnvelopeC3 = 29,
        xlPaperEnvelopeC4 = 30, xlPaperEnvelopeC6 = 31, xlPaperEnvelopeC65 = 32, xlPaperEnvelopeB4 = 33, xlPaperEnvelopeB5 = 34,
        xlPaperEnvelopeB6 = 35, xlPaperEnvelopeItaly = 36, xlPaperEnvelopeMonarch = 37, xlPaperEnvelopePersonal = 38,
        xlPaperFanfoldUS = 39, xlPaperFanfoldStdGerman = 40, xlPaperFanfoldLegalGerman = 41, xlPaperUser = 256
    }
}
