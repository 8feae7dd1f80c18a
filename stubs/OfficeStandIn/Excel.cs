// Stand-in Excel (see StandIn.cs): a workbook's sheets are read with DocumentFormat.OpenXml; each visible sheet
// prints as one page of its cell values, a chart sheet's chart exports as a blank image of the chart's size.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using MsOfficeConverter;
using MsOfficeConverter.Interfaces;
using MsOfficeConverter.Logging;
using Xdr = DocumentFormat.OpenXml.Drawing.Spreadsheet;

namespace OfficeStandIn
{
    internal class ExcelApplication : IExcelApplication
    {
        private Process host = StandInOffice.StartHost("EXCEL");

        public string Version { get { return "16.0"; } }
        public string Build { get { return "stand-in"; } }
        public int ProcessId { get { return host.Id; } }
        public bool AutoScalePaperSize { get; set; }

        public void Init(Logger logger)
        {
        }

        public void SetActivePrinter(string printerName)
        {
        }

        public IExcelWorkbooks GetWorkbooks()
        {
            return new ExcelWorkbooks();
        }

        public void Quit()
        {
            StandInOffice.EndHost(host);
            host = null;
        }

        public void Dispose()
        {
            Quit();
        }
    }

    internal class ExcelWorkbooks : IExcelWorkbooks
    {
        private int count;

        public int Count { get { return count; } }

        /// <summary>
        /// The password and withRepair arguments are ignored here: the file is read straight from
        /// disk with OpenXml, and Count only ever grows because no workbook is closed, unlike
        /// Excel's Workbooks collection, whose count falls as workbooks close.
        /// </summary>
        public IExcelWorkbook Open(string filename, string password, bool withRepair)
        {
            var workbook = new ExcelWorkbook(filename);
            count++;
            return workbook;
        }

        public void Dispose()
        {
        }
    }

    internal class ExcelWorkbook : IExcelWorkbook
    {
        private readonly string path;
        private readonly List<ExcelSheet> sheets = new List<ExcelSheet>();

        internal ExcelWorkbook(string path)
        {
            this.path = path;
            using (SpreadsheetDocument document = SpreadsheetDocument.Open(path, false))
            {
                WorkbookPart workbookPart = document.WorkbookPart;
                SharedStringTablePart strings = workbookPart.SharedStringTablePart;
                foreach (Sheet sheet in workbookPart.Workbook.Sheets.Elements<Sheet>())
                {
                    OpenXmlPart part = workbookPart.GetPartById(sheet.Id);
                    bool visible = sheet.State == null || sheet.State.Value == SheetStateValues.Visible;
                    int index = sheets.Count + 1;
                    if (part is ChartsheetPart)
                    {
                        sheets.Add(new ExcelChart(index, sheet.Name, visible, (ChartsheetPart)part));
                    }
                    else
                    {
                        sheets.Add(new ExcelWorksheet(index, sheet.Name, visible, (WorksheetPart)part, strings));
                    }
                }
            }
        }

        public bool HasPassword { get { return false; } }

        public int InvalidateSignatures()
        {
            return 0;
        }

        public void AdjustImages()
        {
        }

        /// <summary>
        /// The options argument is ignored and each visible sheet gives exactly one page of its
        /// cell text, so pageNumber counts visible sheets; Excel instead splits each sheet over as
        /// many printed pages as its print area and page setup need.
        /// </summary>
        public void ExportToPdf(string dstFile, int pageNumber, ConvertOptions options)
        {
            List<ExcelSheet> pages = sheets.Where(sheet => sheet.IsVisible).ToList();
            if (pageNumber > pages.Count)
            {
                throw new COMException("Document not saved.", unchecked((int)0x800A03EC));
            }
            StandInPdf.Write(dstFile, pages.Where((sheet, i) => pageNumber == -1 || pageNumber == i + 1).Select(sheet => sheet.Text));
        }

        public void CheckSensitiveFieldsOnProtectedSheets(bool renderHeadersAndFooters)
        {
        }

        public IExcelSheet GetSheet(int index)
        {
            return sheets[index - 1];
        }

        public IExcelSheets GetSheets()
        {
            return new ExcelSheets(sheets);
        }

        public IExcelWorksheets GetWorksheets()
        {
            return new ExcelWorksheets(sheets.OfType<ExcelWorksheet>().ToList<IExcelWorksheet>());
        }

        public IExcelCharts GetCharts()
        {
            return new ExcelCharts(sheets.OfType<ExcelChart>().ToList<IExcelChart>());
        }

        public int MakeExportable(RenderOptions.ExcelGridlinesRenderMode gridlinesMode)
        {
            ExcelSheet first = sheets.FirstOrDefault(sheet => sheet.IsVisible);
            return first == null ? -1 : first.Index;
        }

        public void SaveAs(string filename, OutputFileFormat outFormat)
        {
            if (outFormat != OutputFileFormat.Xlsx)
            {
                throw new NotSupportedException(global::A.MD.B(13663));
            }
            using (SpreadsheetDocument document = SpreadsheetDocument.Open(path, false))
            {
                document.SaveAs(filename).Dispose();
            }
        }

        public void Dispose()
        {
        }
    }

    internal abstract class ExcelSheet : IExcelSheet
    {
        protected ExcelSheet(int index, string name, bool visible)
        {
            Index = index;
            Name = name;
            IsVisible = visible;
        }

        public int Index { get; private set; }
        public string Name { get; private set; }
        public bool IsVisible { get; private set; }
        internal abstract IList<string> Text { get; }

        public int ApplyOptions(RenderOptions options, bool isCsv, Logger log)
        {
            return IsVisible ? GetPageCount() : 0;
        }

        /// <summary>
        /// This is fixed at 1 for every sheet, where Excel's page count depends on the sheet's used
        /// range, print area and page setup.
        /// </summary>
        public int GetPageCount()
        {
            return 1;
        }

        public virtual bool CheckPagesCodeInHeaderAndFooter()
        {
            return false;
        }

        /// <summary>
        /// The gridlines mode is ignored and nothing on the sheet changes; only the sheet's own
        /// index comes back.
        /// </summary>
        public int MakeExportable(RenderOptions.ExcelGridlinesRenderMode gridlinesMode)
        {
            return Index;
        }

        public virtual IExcelHyperlinks GetHyperlinks()
        {
            return new ExcelHyperlinks(0);
        }

        public virtual IExcelShapes GetShapes()
        {
            return new ExcelShapes(new List<IExcelShape>());
        }

        public void ExportToPdf(string dstFile, int sheetPageNumber, bool useIso, bool includeStructureTags)
        {
            StandInPdf.Write(dstFile, new[] { Text });
        }

        public void Dispose()
        {
        }
    }

    internal class ExcelWorksheet : ExcelSheet, IExcelWorksheet
    {
        private readonly List<string> rows = new List<string>();
        private readonly int hyperlinks;
        private readonly bool pageCodes;
        private readonly List<IExcelShape> shapes = new List<IExcelShape>();

        internal ExcelWorksheet(int index, string name, bool visible, WorksheetPart part, SharedStringTablePart strings)
            : base(index, name, visible)
        {
            foreach (Row row in part.Worksheet.Descendants<Row>())
            {
                rows.Add(string.Join(" ", row.Elements<Cell>().Select(cell => Value(cell, strings)).Where(value => value.Length > 0)));
            }
            hyperlinks = part.Worksheet.Descendants<Hyperlink>().Count();
            HeaderFooter headerFooter = part.Worksheet.GetFirstChild<HeaderFooter>();
            pageCodes = headerFooter != null && headerFooter.InnerText.Contains("&P");
            if (part.DrawingsPart != null)
            {
                foreach (Xdr.NonVisualDrawingProperties properties in part.DrawingsPart.WorksheetDrawing.Descendants<Xdr.NonVisualDrawingProperties>())
                {
                    shapes.Add(new ExcelShape(properties));
                }
            }
        }

        public bool IsEmpty { get { return rows.All(row => row.Length == 0); } }
        internal override IList<string> Text { get { return rows; } }

        public override bool CheckPagesCodeInHeaderAndFooter()
        {
            return pageCodes;
        }

        public override IExcelHyperlinks GetHyperlinks()
        {
            return new ExcelHyperlinks(hyperlinks);
        }

        public override IExcelShapes GetShapes()
        {
            return new ExcelShapes(shapes);
        }

        private static string Value(Cell cell, SharedStringTablePart strings)
        {
            if (cell.DataType != null && cell.DataType.Value == CellValues.SharedString && strings != null)
            {
                return strings.SharedStringTable.Elements<SharedStringItem>().ElementAt(int.Parse(cell.CellValue.Text)).InnerText;
            }
            if (cell.DataType != null && cell.DataType.Value == CellValues.InlineString)
            {
                return cell.InnerText;
            }
            return cell.CellValue == null ? string.Empty : cell.CellValue.Text;
        }
    }

    internal class ExcelChart : ExcelSheet, IExcelChart
    {
        private const double EmuPerPoint = 12700;
        private readonly double[] size = { 0, 0, 720, 540 };
        private readonly List<string> text = new List<string>();

        internal ExcelChart(int index, string name, bool visible, ChartsheetPart part)
            : base(index, name, visible)
        {
            text.Add(name);
            if (part.DrawingsPart != null)
            {
                Xdr.Extent extent = part.DrawingsPart.WorksheetDrawing.Descendants<Xdr.Extent>().FirstOrDefault();
                if (extent != null)
                {
                    size[2] = extent.Cx.Value / EmuPerPoint;
                    size[3] = extent.Cy.Value / EmuPerPoint;
                }
                foreach (ChartPart chart in part.DrawingsPart.ChartParts)
                {
                    text.AddRange(chart.ChartSpace.Descendants<DocumentFormat.OpenXml.Drawing.Text>().Select(t => t.Text));
                }
            }
        }

        internal override IList<string> Text { get { return text; } }

        /// <summary>
        /// This body is empty, so nothing reaches the clipboard, unlike Excel, which copies the
        /// chart.
        /// </summary>
        public void CopyToClipboard()
        {
        }

        public bool ExportToImage(string dstFile, string format)
        {
            // The format argument is ignored: the file is always a blank white PNG of the chart's
            // size, whereas Excel's Chart.Export draws the chart itself in the named graphic
            // format.
            StandInOffice.WriteBlankImage(dstFile, size[2], size[3]);
            return true;
        }

        public double[] GetSize()
        {
            return (double[])size.Clone();
        }
    }

    internal class ExcelShape : IExcelShape
    {
        internal ExcelShape(Xdr.NonVisualDrawingProperties properties)
        {
            Id = (int)properties.Id.Value;
            Name = properties.Name;
            Type = properties.Parent.Parent is Xdr.Picture ? "picture" : properties.Parent.Parent is Xdr.GraphicFrame ? "chart" : "autoShape";
            DocumentFormat.OpenXml.Drawing.Extents extents = properties.Parent.Parent.Descendants<DocumentFormat.OpenXml.Drawing.Extents>().FirstOrDefault();
            if (extents != null)
            {
                Width = extents.Cx.Value / 12700.0;
                Height = extents.Cy.Value / 12700.0;
            }
        }

        public int Id { get; private set; }
        public string Name { get; private set; }
        public string Type { get; private set; }
        /// <summary>
        /// X and Y are fixed at 0, unlike Excel's Shape.Left and Shape.Top, which give the shape's
        /// position on the sheet.
        /// </summary>
        public double X { get { return 0; } }
        public double Y { get { return 0; } }
        public double Width { get; private set; }
        public double Height { get; private set; }

        public void CopyToClipboard()
        {
        }

        public void Dispose()
        {
        }
    }

    internal class ExcelSheets : List<IExcelSheet>, IExcelSheets
    {
        internal ExcelSheets(IEnumerable<IExcelSheet> sheets) : base(sheets)
        {
        }

        public new IExcelSheet this[int index] { get { return base[index - 1]; } }

        /// <summary>
        /// This always throws, whereas Excel's Worksheets.Add adds a new sheet to the workbook.
        /// </summary>
        public IExcelWorksheet NewWorksheet()
        {
            throw new NotSupportedException();
        }

        public void Dispose()
        {
        }
    }

    internal class ExcelWorksheets : List<IExcelWorksheet>, IExcelWorksheets
    {
        internal ExcelWorksheets(IEnumerable<IExcelWorksheet> sheets) : base(sheets)
        {
        }

        public void Dispose()
        {
        }
    }

    internal class ExcelCharts : List<IExcelChart>, IExcelCharts
    {
        internal ExcelCharts(IEnumerable<IExcelChart> charts) : base(charts)
        {
        }

        public void Dispose()
        {
        }
    }

    internal class ExcelShapes : List<IExcelShape>, IExcelShapes
    {
        internal ExcelShapes(IEnumerable<IExcelShape> shapes) : base(shapes)
        {
        }

        public void Dispose()
        {
        }
    }

    internal class ExcelHyperlinks : List<IExcelHyperlink>, IExcelHyperlinks
    {
        private readonly int links;

        internal ExcelHyperlinks(int links)
        {
            this.links = links;
        }

        public new int Count { get { return links; } }

        /// <summary>
        /// Every counted hyperlink is reported as disabled and skipped is never changed; the links
        /// themselves stay in the workbook.
        /// </summary>
        public void Disable(ref int disabled, ref int skipped)
        {
            disabled += links;
        }

        public void Dispose()
        {
        }
    }
}
