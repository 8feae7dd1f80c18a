// Stand-in PowerPoint (see StandIn.cs): a presentation's slides are read with DocumentFormat.OpenXml in their
// order; a slide's PDF page holds its text; hidden slides (show="0") are left out of a whole export.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using MsOfficeConverter;
using MsOfficeConverter.Interfaces;
using MsOfficeConverter.Logging;
using Drawing = DocumentFormat.OpenXml.Drawing;

namespace OfficeStandIn
{
    internal class PowerPointApplication : IPowerPointApplication
    {
        private Process host = StandInOffice.StartHost("POWERPNT");

        public string Version { get { return "16.0"; } }
        public string Build { get { return "stand-in"; } }
        public int ProcessId { get { return host.Id; } }

        public void Init(Logger logger)
        {
        }

        /// <summary>
        /// Each call returns a new collection whose Count starts at zero, unlike PowerPoint's
        /// single Presentations collection, which counts every presentation open in the
        /// application.
        /// </summary>
        public IPowerPointPresentations GetPresentations()
        {
            return new PowerPointPresentations();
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

    internal class PowerPointPresentations : IPowerPointPresentations
    {
        private int count;

        public int Count { get { return count; } }

        public IPowerPointPresentation Open(string filename, string password, bool readOnly)
        {
            var presentation = new PowerPointPresentation(filename);
            count++;
            return presentation;
        }

        public void Dispose()
        {
        }
    }

    internal class PowerPointPresentation : IPowerPointPresentation
    {
        private readonly List<PowerPointSlide> slides = new List<PowerPointSlide>();

        internal PowerPointPresentation(string path)
        {
            using (PresentationDocument document = PresentationDocument.Open(path, false))
            {
                PresentationPart part = document.PresentationPart;
                foreach (SlideId id in part.Presentation.SlideIdList.Elements<SlideId>())
                {
                    var slide = (SlidePart)part.GetPartById(id.RelationshipId);
                    slides.Add(new PowerPointSlide(slides.Count + 1, slide));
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

        public void SetActivePrinter(string printerName)
        {
        }

        public void ExportToPdf(string dstFile, int pageNumber, ConvertOptions options)
        {
            if (pageNumber > slides.Count)
            {
                throw new System.Runtime.InteropServices.COMException("An error occurred while PowerPoint was saving the file.", -2147467259);
            }
            StandInPdf.Write(dstFile, slides.Where(slide => pageNumber == -1 ? !slide.IsHidden() : slide.SlideNumber == pageNumber).Select(slide => slide.Text));
        }

        public IPowerPointSlides GetSlides()
        {
            return new PowerPointSlides(slides);
        }

        public void Dispose()
        {
        }
    }

    internal class PowerPointSlides : List<IPowerPointSlide>, IPowerPointSlides
    {
        internal PowerPointSlides(IEnumerable<IPowerPointSlide> slides) : base(slides)
        {
        }

        public void Dispose()
        {
        }
    }

    internal class PowerPointSlide : IPowerPointSlide, IPowerPointHyperlinks
    {
        private readonly bool hidden;
        private readonly int hyperlinks;

        internal PowerPointSlide(int number, SlidePart part)
        {
            SlideNumber = number;
            hidden = part.Slide.Show != null && !part.Slide.Show.Value;
            Text = part.Slide.Descendants<Drawing.Paragraph>().Select(paragraph => paragraph.InnerText).ToList();
            hyperlinks = part.Slide.Descendants<Drawing.HyperlinkOnClick>().Count();
        }

        public int SlideNumber { get; private set; }
        internal IList<string> Text { get; private set; }

        public bool IsHidden()
        {
            return hidden;
        }

        public IPowerPointHyperlinks GetHyperlinks()
        {
            return this;
        }

        /// <summary>
        /// All click hyperlinks on the slide are counted as disabled and skipped is left unchanged;
        /// the slide keeps its links.
        /// </summary>
        public void Disable(ref int disabled, ref int skipped)
        {
            disabled += hyperlinks;
        }

        public void Dispose()
        {
        }
    }
}
