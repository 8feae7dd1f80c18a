// Stands in for the Microsoft.Office.Interop.PowerPoint primary interop assembly (not served): the PowerPoint types
// that 011 and 005 call beside the project's copies (011's _Presentation; 005's enums and AutoCorrect).
// ComImport dispatch interfaces with the PowerPoint type library's Guids and DispIds.
using System.Collections;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    [ComImport, Guid("91493442-5A91-11CF-8700-00AA0060263B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface _Application
    {
        Presentations Presentations { [DispId(2001)] get; }
        string Version { [DispId(2015)] get; }
        string Build { [DispId(2013)] get; }
        int HWND { [DispId(2031)] get; }
        PpAlertLevel DisplayAlerts { [DispId(2034)] get; [DispId(2034)] set; }
        AutoCorrect AutoCorrect { [DispId(2041)] get; }
        bool DisplayDocumentInformationPanel { [DispId(2045)] get; [DispId(2045)] set; }

        [DispId(2021)]
        void Quit();
    }

    [ComImport, Guid("91493442-5A91-11CF-8700-00AA0060263B"), CoClass(typeof(ApplicationClass))]
    public interface Application : _Application
    {
    }

    /// <summary>
    /// No members and no interface here, unlike the interop class, so calls go through the
    /// Application interface.
    /// </summary>
    [ComImport, Guid("91493441-5A91-11CF-8700-00AA0060263B"), ClassInterface(ClassInterfaceType.None)]
    public class ApplicationClass
    {
    }

    [ComImport, Guid("91493462-5A91-11CF-8700-00AA0060263B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Presentations : IEnumerable
    {
        int Count { [DispId(11)] get; }

        /// <summary>
        /// ReadOnly, Untitled and WithWindow are required here. The interop makes them optional,
        /// with WithWindow defaulting to msoTrue.
        /// </summary>
        [DispId(2005)]
        Presentation Open(string FileName, MsoTriState ReadOnly, MsoTriState Untitled, MsoTriState WithWindow);
    }

    [ComImport, Guid("9149349D-5A91-11CF-8700-00AA0060263B")]
    public interface Presentation : _Presentation
    {
        SignatureSet Signatures { [DispId(2092)] get; }

        /// <summary>
        /// Both format arguments are required here, while the interop lets a call pass only
        /// FileName.
        /// </summary>
        [DispId(2035)]
        void SaveAs(string FileName, PpSaveAsFileType FileFormat, MsoTriState EmbedTrueTypeFonts);
    }

    [ComImport, Guid("91493469-5A91-11CF-8700-00AA0060263B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Slides : IEnumerable
    {
        int Count { [DispId(11)] get; }
    }

    [ComImport, Guid("9149346A-5A91-11CF-8700-00AA0060263B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Slide
    {
        SlideShowTransition SlideShowTransition { [DispId(2005)] get; }
        int SlideNumber { [DispId(2017)] get; }
        Hyperlinks Hyperlinks { [DispId(2021)] get; }
    }

    [ComImport, Guid("91493471-5A91-11CF-8700-00AA0060263B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface SlideShowTransition
    {
        MsoTriState Hidden { [DispId(2009)] get; [DispId(2009)] set; }
    }

    [ComImport, Guid("91493464-5A91-11CF-8700-00AA0060263B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Hyperlinks : IEnumerable
    {
        int Count { [DispId(11)] get; }
    }

    [ComImport, Guid("91493465-5A91-11CF-8700-00AA0060263B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Hyperlink
    {
        string Address { [DispId(2004)] get; [DispId(2004)] set; }
        string SubAddress { [DispId(2005)] get; [DispId(2005)] set; }
    }

    [ComImport, Guid("91493475-5A91-11CF-8700-00AA0060263B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface PrintOptions
    {
        PrintRanges Ranges { [DispId(2007)] get; }
        string ActivePrinter { [DispId(2016)] get; [DispId(2016)] set; }
    }

    [ComImport, Guid("91493476-5A91-11CF-8700-00AA0060263B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface PrintRanges : IEnumerable
    {
        [DispId(2001)]
        PrintRange Add(int Start, int End);

        [DispId(2004)]
        void ClearAll();
    }

    [ComImport, Guid("91493477-5A91-11CF-8700-00AA0060263B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface PrintRange
    {
    }

    /// <summary>
    /// Two of PowerPoint's save formats are named; any other needs an integer cast to
    /// PpSaveAsFileType.
    /// </summary>
    public enum PpSaveAsFileType { ppSaveAsPresentation = 1, ppSaveAsPDF = 32 }

    public enum PpPrintRangeType { ppPrintAll = 1, ppPrintSelection = 2, ppPrintCurrent = 3, ppPrintSlideRange = 4, ppPrintNamedSlideShow = 5 }
}
