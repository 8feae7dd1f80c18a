// Stands in for Excel (see Seam.cs): opens .xlsx files with DocumentFormat.OpenXml, one page per sheet; a page is its
// rows' cell values. ExportAsFixedFormat writes the whole workbook or the pages asked as PDF.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;

namespace MSOStandIn
{
    internal class ExcelApplication : Application, AutoCorrect
    {
        public Workbooks Workbooks { get; } = new ExcelWorkbooks();
        public AutoCorrect AutoCorrect => this;
        public bool DisplayAutoCorrectOptions { get; set; }
        public bool EnableAnimations { get; set; }
        public bool DisplayAlerts { get; set; }
        public bool DisplayFullScreen { get; set; }
        public bool DisplayRecentFiles { get; set; }
        public bool DisplayScrollBars { get; set; }
        public bool DisplayStatusBar { get; set; }
        public bool Interactive { get; set; }
        public bool ScreenUpdating { get; set; }
        public bool Visible { get; set; }
        public bool DisplayInfoWindow { get; set; }
        public bool ShowStartupDialog { get; set; }
        public bool DisplayDocumentInformationPanel { get; set; }
        public bool EnableLargeOperationAlert { get; set; }

        public void Quit()
        {
        }
    }

    internal class ExcelWorkbooks : List<Workbook>, Workbooks
    {
        public Workbook Open(string Filename, object UpdateLinks, object ReadOnly, object Format, object Password, object WriteResPassword,
            object IgnoreReadOnlyRecommended, object Origin, object Delimiter, object Editable, object Notify, object Converter,
            object AddToMru, object Local, object CorruptLoad)
        {
            // Only ReadOnly-free .xlsx reading through OpenXml happens here: Password, Format,
            // Converter and the other arguments are ignored, whereas Excel opens other formats too
            // and honours them.
            var workbook = new ExcelWorkbook(Filename);
            Add(workbook);
            return workbook;
        }
    }

    internal class ExcelWorkbook : Workbook
    {
        private readonly List<List<string>> pages;

        internal ExcelWorkbook(string path)
        {
            pages = OpenXmlPages.Excel(path, new List<string>());
        }

        public bool Saved { get; set; }

        public void Close(object SaveChanges, object Filename, object RouteWorkbook)
        {
        }

        public void ExportAsFixedFormat(XlFixedFormatType Type, object Filename, object Quality, object IncludeDocProperties, object IgnorePrintAreas,
            object From, object To, object OpenAfterPublish, object FixedFormatExtClassPtr)
        {
            // This writes PDF whatever Type says, where Excel writes XPS for xlTypeXPS; From and
            // To count sheets here, since each sheet is one page, where Excel counts printed
            // pages.
            StandInOffice.ExportPdf((string)Filename, pages, From == Missing.Value ? 1 : (int)From, To == Missing.Value ? pages.Count : (int)To);
        }

        // Not called by MSOConversionCmd.
        public Application Application => throw new NotImplementedException();
        public Sheets Charts => throw new NotImplementedException();
        public Sheets Sheets => throw new NotImplementedException();
        public Sheets Worksheets => throw new NotImplementedException();
        public string FullName => throw new NotImplementedException();
        public bool HasPassword => throw new NotImplementedException();
        public bool Final { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public SignatureSet Signatures => throw new NotImplementedException();
        public void SaveAs(object Filename, object FileFormat, object Password, object WriteResPassword, object ReadOnlyRecommended, object CreateBackup,
            XlSaveAsAccessMode AccessMode, object ConflictResolution, object AddToMru, object TextCodepage, object TextVisualLayout, object Local)
            => throw new NotImplementedException();
    }
}
