/*
 * Declares the abstraction over the Office applications used for conversion. An application yields
 * a collection, the collection opens a document, and the document exposes its parts (sheets,
 * charts, shapes, slides, hyperlinks), down to exporting PDF. Every collection, document, sheet,
 * shape, slide and hyperlink type, and both application types, extend IDisposable, so each object
 * obtained through them can be disposed on its own. Excel and PowerPoint share IOfficeApplication
 * and IOfficeDocument, and hyperlink handling shares IOfficeHyperlink and IOfficeHyperlinks.
 */
using System;
using System.Collections.Generic;
using MsOfficeConverter.Logging;

namespace MsOfficeConverter.Interfaces
{
    public interface IOfficeApplication
    {
        string Version { get; }
        string Build { get; }
        void Init(Logger logger);
        void Quit();
    }

    /// <summary>
    /// Implemented by the Excel application but by the PowerPoint presentation, as the types below
    /// show.
    /// </summary>
    public interface IHasSettableActivePrinter
    {
        void SetActivePrinter(string printerName);
    }

    public interface IOfficeDocument : IDisposable
    {
        bool HasPassword { get; }
        int InvalidateSignatures();
        void AdjustImages();
        void ExportToPdf(string dstFile, int pageNumber, ConvertOptions options);
    }

    public interface IOfficeHyperlink : IDisposable
    {
        string Address { get; set; }
        string SubAddress { get; set; }
        bool? Disable();
    }

    /// <summary>
    /// T is bound to IOfficeHyperlink, so each enumerated item can itself be disabled and disposed.
    /// </summary>
    public interface IOfficeHyperlinks<T> : IEnumerable<T>, IDisposable where T : IOfficeHyperlink
    {
        int Count { get; }
        /// <summary>
        /// The counts are passed by ref, so one pair of tallies can be carried across several
        /// collections and read by the caller afterwards.
        /// </summary>
        void Disable(ref int disabled, ref int skipped);
    }

    public interface IWordHyperlink : IOfficeHyperlink
    {
    }

    public interface IWordHyperlinks : IOfficeHyperlinks<IWordHyperlink>
    {
    }

    public interface IExcelApplication : IOfficeApplication, IHasSettableActivePrinter, IDisposable
    {
        int ProcessId { get; }
        bool AutoScalePaperSize { get; set; }
        IExcelWorkbooks GetWorkbooks();
    }

    public interface IExcelWorkbooks : IDisposable
    {
        int Count { get; }
        IExcelWorkbook Open(string filename, string password, bool withRepair);
    }

    public interface IExcelWorkbook : IOfficeDocument
    {
        void CheckSensitiveFieldsOnProtectedSheets(bool renderHeadersAndFooters);
        IExcelSheet GetSheet(int index);
        IExcelSheets GetSheets();
        IExcelWorksheets GetWorksheets();
        IExcelCharts GetCharts();
        int MakeExportable(RenderOptions.ExcelGridlinesRenderMode gridlinesMode);
        void SaveAs(string filename, OutputFileFormat outFormat);
    }

    public interface IExcelSheet : IDisposable
    {
        int Index { get; }
        string Name { get; }
        bool IsVisible { get; }
        int ApplyOptions(RenderOptions options, bool isCsv, Logger log);
        int GetPageCount();
        bool CheckPagesCodeInHeaderAndFooter();
        int MakeExportable(RenderOptions.ExcelGridlinesRenderMode gridlinesMode);
        IExcelHyperlinks GetHyperlinks();
        IExcelShapes GetShapes();
        /// <summary>
        /// Unlike the document-level ExportToPdf, this takes a page number within the sheet and two
        /// flags instead of ConvertOptions.
        /// </summary>
        void ExportToPdf(string dstFile, int sheetPageNumber, bool useIso, bool includeStructureTags);
    }

    /// <summary>
    /// Worksheets and charts both extend IExcelSheet, so code taking an IExcelSheet serves either.
    /// The workbook offers all sheets or only one kind of them.
    /// </summary>
    public interface IExcelWorksheet : IExcelSheet
    {
        bool IsEmpty { get; }
    }

    public interface IExcelChart : IExcelSheet
    {
        void CopyToClipboard();
        bool ExportToImage(string dstFile, string format);
        double[] GetSize();
    }

    /// <summary>
    /// Adds an indexer and NewWorksheet to the count and enumeration that the worksheet collection
    /// also has.
    /// </summary>
    public interface IExcelSheets : IEnumerable<IExcelSheet>, IDisposable
    {
        int Count { get; }
        IExcelSheet this[int index] { get; }
        IExcelWorksheet NewWorksheet();
    }

    public interface IExcelWorksheets : IEnumerable<IExcelWorksheet>, IDisposable
    {
        int Count { get; }
    }

    public interface IExcelCharts : IEnumerable<IExcelChart>, IDisposable
    {
    }

    public interface IExcelShape : IDisposable
    {
        int Id { get; }
        string Name { get; }
        string Type { get; }
        double X { get; }
        double Y { get; }
        double Width { get; }
        double Height { get; }
        void CopyToClipboard();
    }

    public interface IExcelShapes : IEnumerable<IExcelShape>, IDisposable
    {
        int Count { get; }
    }

    public interface IExcelHyperlink : IOfficeHyperlink
    {
    }

    public interface IExcelHyperlinks : IOfficeHyperlinks<IExcelHyperlink>
    {
    }

    public interface IPowerPointApplication : IOfficeApplication, IDisposable
    {
        int ProcessId { get; }
        IPowerPointPresentations GetPresentations();
    }

    public interface IPowerPointPresentations : IDisposable
    {
        int Count { get; }
        IPowerPointPresentation Open(string filename, string password, bool readOnly);
    }

    public interface IPowerPointPresentation : IOfficeDocument, IHasSettableActivePrinter
    {
        IPowerPointSlides GetSlides();
    }

    public interface IPowerPointSlide : IDisposable
    {
        int SlideNumber { get; }
        bool IsHidden();
        IPowerPointHyperlinks GetHyperlinks();
    }

    /// <summary>
    /// Unlike the Excel and Word hyperlink collections, this one is not enumerable and offers only
    /// Disable.
    /// </summary>
    public interface IPowerPointHyperlinks : IDisposable
    {
        void Disable(ref int disabled, ref int skipped);
    }
}
