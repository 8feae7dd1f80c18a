// Stands in for PowerPoint (see Seam.cs): opens .pptx files with DocumentFormat.OpenXml, one page per slide; a page is
// its paragraphs' text. SaveAs writes the whole presentation as PDF, ExportAsFixedFormat the slide range asked.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;

namespace MSOStandIn
{
    internal class PowerPointApplication : Application, AutoCorrect
    {
        public Presentations Presentations { get; } = new PowerPointPresentations();
        public AutoCorrect AutoCorrect => this;
        public bool DisplayAutoCorrectOptions { get; set; }
        public PpAlertLevel DisplayAlerts { get; set; }
        public bool DisplayDocumentInformationPanel { get; set; }

        public void Quit()
        {
        }

        // Not called by MSOConversionCmd.
        public string Version => throw new NotImplementedException();
        public string Build => throw new NotImplementedException();
        public int HWND => throw new NotImplementedException();
    }

    internal class PowerPointPresentations : List<Presentation>, Presentations
    {
        public Presentation Open(string FileName, MsoTriState ReadOnly, MsoTriState Untitled, MsoTriState WithWindow)
        {
            var presentation = new PowerPointPresentation(FileName);
            Add(presentation);
            return presentation;
        }
    }

    internal class PowerPointPresentation : Presentation, PrintOptions
    {
        private readonly List<List<string>> pages;

        internal PowerPointPresentation(string path)
        {
            pages = OpenXmlPages.PowerPoint(path);
        }

        public MsoTriState Saved { get; set; }
        public PrintOptions PrintOptions => this;
        public PrintRanges Ranges { get; } = new PowerPointPrintRanges();

        public void Close()
        {
        }

        /// <summary>
        /// FileFormat is ignored and the file is always written as PDF, where PowerPoint saves in
        /// the format asked.
        /// </summary>
        public void SaveAs(string FileName, PpSaveAsFileType FileFormat, MsoTriState EmbedTrueTypeFonts)
        {
            StandInOffice.ExportPdf(FileName, pages, 1, pages.Count);
        }

        public void ExportAsFixedFormat(string Path, PpFixedFormatType FixedFormatType, PpFixedFormatIntent Intent, MsoTriState FrameSlides,
            PpPrintHandoutOrder HandoutOrder, PpPrintOutputType OutputType, MsoTriState PrintHiddenSlides, PrintRange PrintRange,
            PpPrintRangeType RangeType, string SlideShowName, bool IncludeDocProperties, bool KeepIRMSettings, bool DocStructureTags,
            bool BitmapMissingFonts, bool UseISO19005_1, object ExternalExporter)
        {
            // Only ppPrintSlideRange narrows the slides; the output is PDF even for
            // ppFixedFormatTypeXPS, and HandoutOrder, OutputType and PrintHiddenSlides are
            // ignored, where PowerPoint honours them.
            var range = RangeType == PpPrintRangeType.ppPrintSlideRange ? (PowerPointPrintRange)PrintRange : new PowerPointPrintRange(1, pages.Count);
            StandInOffice.ExportPdf(Path, pages, range.Start, range.End);
        }

        // Not called by MSOConversionCmd.
        public Slides Slides => throw new NotImplementedException();
        public SignatureSet Signatures => throw new NotImplementedException();
        public string ActivePrinter { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
    }

    internal class PowerPointPrintRanges : List<PrintRange>, PrintRanges
    {
        public PrintRange Add(int Start, int End)
        {
            var range = new PowerPointPrintRange(Start, End);
            Add(range);
            return range;
        }

        public void ClearAll()
        {
            Clear();
        }
    }

    internal class PowerPointPrintRange : PrintRange
    {
        internal PowerPointPrintRange(int start, int end)
        {
            Start = start;
            End = end;
        }

        internal int Start { get; }
        internal int End { get; }
    }
}
