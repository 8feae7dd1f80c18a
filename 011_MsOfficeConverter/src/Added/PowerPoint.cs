/*
 * Exposes PowerPoint automation through a chain of thin wrappers. The application hands out its
 * presentations collection, which opens a presentation; the presentation yields its slides, each
 * slide its hyperlinks. Each wrapper holds one COM reference and releases it with
 * FinalReleaseComObject in Dispose, then nulls the field. A parent never releases the wrappers it
 * handed out, so the caller owns and must dispose each one. Disposing the application quits
 * PowerPoint. The factory builds the application, unless a replacement creator has been set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using MsOfficeConverter.Converter.PowerPoint;
using MsOfficeConverter.Interfaces;
using MsOfficeConverter.Logging;
using Microsoft.Office.Core;

namespace MsOfficeConverter.Factories
{
    public static class PowerPointFactory
    {
        internal delegate IPowerPointApplication CreatePowerPointApplicationDelegate();
        /// <summary>
        /// When this is non-null, CreatePowerPointApplication returns its result instead of
        /// starting a COM instance. Because the property is internal, only code in this assembly
        /// can install a replacement.
        /// </summary>
        internal static CreatePowerPointApplicationDelegate AlternativeCreator { get; set; }

        public static IPowerPointApplication CreatePowerPointApplication()
        {
            if (AlternativeCreator != null)
            {
                return AlternativeCreator();
            }

            return new PowerPointApplication();
        }
    }
}

namespace MsOfficeConverter.Converter.PowerPoint
{
    /// <summary>
    /// Provides MS PowerPoint application services.
    /// </summary>
    internal class PowerPointApplication : Disposable, IPowerPointApplication
    {
        private global::Microsoft.Office.Interop.PowerPoint.Application app;
        private Logger log;

        public PowerPointApplication()
        {
            // The COM server is started in the constructor, so a missing registration or a failed
            // cast surfaces from PowerPointFactory.CreatePowerPointApplication.
            app = (global::Microsoft.Office.Interop.PowerPoint.Application)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("91493441-5A91-11CF-8700-00AA0060263B")));
        }

        public string Version { get { DisposedThrow(); return app.Version; } }

        public string Build { get { DisposedThrow(); return app.Build; } }

        /// <summary>
        /// The process id is looked up from the application's window handle (HWND), not asked from
        /// PowerPoint directly.
        /// </summary>
        public int ProcessId { get { DisposedThrow(); return global::A.SharedMemoryState.GetWindowProcessId(app.HWND); } }

        /// <summary>
        /// Turns off alert dialogs and the AutoCorrect option buttons, both of which would
        /// otherwise wait for a user. The AutoCorrect object is released right after its one
        /// setting is changed.
        /// </summary>
        public void Init(Logger logger)
        {
            DisposedThrow();
            log = logger;
            app.DisplayAlerts = global::Microsoft.Office.Interop.PowerPoint.PpAlertLevel.ppAlertsNone;
            global::Microsoft.Office.Interop.PowerPoint.AutoCorrect autoCorrect = app.AutoCorrect;
            autoCorrect.DisplayAutoCorrectOptions = false;
            Marshal.FinalReleaseComObject(autoCorrect);
        }

        public IPowerPointPresentations GetPresentations()
        {
            DisposedThrow();
            // Each call wraps the live Presentations collection in a new wrapper. Disposing that
            // wrapper releases only this reference, not the application.
            return new PowerPointPresentations(app.Presentations);
        }

        /// <summary>
        /// Has no DisposedThrow check, so Dispose can call it. It runs at most once: after the
        /// first call app is null and later calls return early. The COM reference is released in
        /// finally even when Quit throws.
        /// </summary>
        public void Quit()
        {
            if (app == null) return;
            try
            {
                app.Quit();
            }
            finally
            {
                Marshal.FinalReleaseComObject(app);
                app = null;
            }
        }

        /// <summary>
        /// Quits only on the first Dispose. base.Dispose runs in finally, so the object is marked
        /// disposed even when Quit throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (!Disposed) Quit();
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
    }

    internal class PowerPointPresentations : Disposable, IPowerPointPresentations
    {
        private global::Microsoft.Office.Interop.PowerPoint.Presentations presentations;

        internal PowerPointPresentations(global::Microsoft.Office.Interop.PowerPoint.Presentations presentations)
        {
            this.presentations = presentations;
        }

        public int Count { get { DisposedThrow(); return presentations.Count; } }

        public IPowerPointPresentation Open(string filename, string password, bool readOnly)
        {
            DisposedThrow();
            // PowerPoint takes the password after the file name: "file::password::".
            string path = string.IsNullOrEmpty(password) ? filename : filename + "::" + password + "::";
            // The arguments map to ReadOnly from the flag, Untitled false and WithWindow false, so
            // the presentation opens without a visible window.
            var presentation = presentations.Open(path, readOnly ? MsoTriState.msoTrue : MsoTriState.msoFalse, MsoTriState.msoFalse, MsoTriState.msoFalse);
            // HasPassword records only whether a password was supplied, not whether the file
            // requires one.
            return new PowerPointPresentation(presentation, !string.IsNullOrEmpty(password));
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                // The Disposed and null checks make a second Dispose a no-op instead of releasing
                // the reference twice.
                if (!Disposed && presentations != null)
                {
                    Marshal.FinalReleaseComObject(presentations);
                    presentations = null;
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
    }

    internal class PowerPointPresentation : Disposable, IPowerPointPresentation
    {
        private global::Microsoft.Office.Interop.PowerPoint.Presentation presentation;

        internal PowerPointPresentation(global::Microsoft.Office.Interop.PowerPoint.Presentation presentation, bool hasPassword)
        {
            this.presentation = presentation;
            HasPassword = hasPassword;
        }

        public bool HasPassword { get; private set; }

        /// <summary>
        /// Reads the count of the presentation's signature set, releases the set and returns that
        /// count.
        /// </summary>
        public int InvalidateSignatures()
        {
            DisposedThrow();
            SignatureSet signatures = presentation.Signatures;
            int count = signatures.Count;
            Marshal.FinalReleaseComObject(signatures);
            return count;
        }

        public void AdjustImages()
        {
            DisposedThrow();
        }

        public void SetActivePrinter(string printerName)
        {
            DisposedThrow();
            global::Microsoft.Office.Interop.PowerPoint.PrintOptions options = presentation.PrintOptions;
            options.ActivePrinter = printerName;
            Marshal.FinalReleaseComObject(options);
        }

        /// <summary>
        /// options must not be null. A pageNumber of -1 exports all slides with a null range and
        /// ppPrintAll. Any other value, for example 3, clears the print ranges and adds the range 3
        /// to 3 with ppPrintSlideRange. Hidden slides and frames are left out, and bitmaps stand in
        /// for missing fonts. IncludeStructureTags adds document structure tags, and UseIso selects
        /// ISO 19005-1 (PDF/A) output.
        /// </summary>
        public void ExportToPdf(string dstFile, int pageNumber, ConvertOptions options)
        {
            DisposedThrow();
            global::Microsoft.Office.Interop.PowerPoint.PrintRange range = null;
            if (pageNumber != -1)
            {
                global::Microsoft.Office.Interop.PowerPoint.PrintOptions printOptions = presentation.PrintOptions;
                printOptions.Ranges.ClearAll();
                range = printOptions.Ranges.Add(pageNumber, pageNumber);
            }
            presentation.ExportAsFixedFormat(dstFile,
                global::Microsoft.Office.Interop.PowerPoint.PpFixedFormatType.ppFixedFormatTypePDF,
                global::Microsoft.Office.Interop.PowerPoint.PpFixedFormatIntent.ppFixedFormatIntentPrint,
                MsoTriState.msoFalse,
                global::Microsoft.Office.Interop.PowerPoint.PpPrintHandoutOrder.ppPrintHandoutVerticalFirst,
                global::Microsoft.Office.Interop.PowerPoint.PpPrintOutputType.ppPrintOutputSlides,
                MsoTriState.msoFalse,
                range,
                pageNumber != -1 ? global::Microsoft.Office.Interop.PowerPoint.PpPrintRangeType.ppPrintSlideRange : global::Microsoft.Office.Interop.PowerPoint.PpPrintRangeType.ppPrintAll,
                string.Empty, false, true, options.IncludeStructureTags, true, options.UseIso, Type.Missing);
        }

        /// <summary>
        /// Returns a new wrapper over the Slides collection, which the caller owns and must
        /// dispose.
        /// </summary>
        public IPowerPointSlides GetSlides()
        {
            DisposedThrow();
            return new PowerPointSlides(presentation.Slides);
        }

        /// <summary>
        /// Setting Saved to true before Close makes PowerPoint treat the presentation as unchanged,
        /// so Close does not ask to save and any edits made for the conversion are dropped. The
        /// reference is released in finally even when Close throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (!Disposed && presentation != null)
                {
                    try
                    {
                        presentation.Saved = MsoTriState.msoTrue;
                        presentation.Close();
                    }
                    finally
                    {
                        Marshal.FinalReleaseComObject(presentation);
                        presentation = null;
                    }
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
    }

    internal class PowerPointSlides : Disposable, IPowerPointSlides
    {
        private global::Microsoft.Office.Interop.PowerPoint.Slides slides;

        internal PowerPointSlides(global::Microsoft.Office.Interop.PowerPoint.Slides slides)
        {
            this.slides = slides;
        }

        public int Count { get { DisposedThrow(); return slides.Count; } }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Being an iterator, the method does not run DisposedThrow until the first MoveNext. Each
        /// yielded PowerPointSlide owns its slide reference, so the caller must dispose every slide
        /// it receives.
        /// </summary>
        public IEnumerator<IPowerPointSlide> GetEnumerator()
        {
            DisposedThrow();
            foreach (global::Microsoft.Office.Interop.PowerPoint.Slide slide in slides)
            {
                yield return new PowerPointSlide(slide);
            }
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                if (!Disposed && slides != null)
                {
                    Marshal.FinalReleaseComObject(slides);
                    slides = null;
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
    }

    internal class PowerPointSlide : Disposable, IPowerPointSlide
    {
        private global::Microsoft.Office.Interop.PowerPoint.Slide slide;

        internal PowerPointSlide(global::Microsoft.Office.Interop.PowerPoint.Slide slide)
        {
            this.slide = slide;
        }

        public int SlideNumber { get { DisposedThrow(); return slide.SlideNumber; } }

        /// <summary>
        /// Only msoTrue counts as hidden; msoFalse and any other state give false. The transition
        /// object is released in finally, whichever branch returns.
        /// </summary>
        public bool IsHidden()
        {
            DisposedThrow();
            global::Microsoft.Office.Interop.PowerPoint.SlideShowTransition transition = slide.SlideShowTransition;
            try
            {
                return transition.Hidden == MsoTriState.msoTrue;
            }
            finally
            {
                Marshal.FinalReleaseComObject(transition);
            }
        }

        public IPowerPointHyperlinks GetHyperlinks()
        {
            DisposedThrow();
            return new PowerPointHyperlinks(slide.Hyperlinks);
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                if (!Disposed && slide != null)
                {
                    Marshal.FinalReleaseComObject(slide);
                    slide = null;
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
    }

    internal class PowerPointHyperlinks : Disposable, IPowerPointHyperlinks
    {
        private global::Microsoft.Office.Interop.PowerPoint.Hyperlinks hyperlinks;

        internal PowerPointHyperlinks(global::Microsoft.Office.Interop.PowerPoint.Hyperlinks hyperlinks)
        {
            this.hyperlinks = hyperlinks;
        }

        /// <summary>
        /// Clears Address and SubAddress of every link whose Address is non-empty and adds one to
        /// disabled. Links with an empty Address, such as links to places in the same file, are
        /// left alone and not counted. A link that throws adds one to skipped, and the loop goes
        /// on. The counters are passed by ref, so a caller can add them up over many slides. For
        /// example, one web link, one internal link and one failing link give disabled +1 and
        /// skipped +1.
        /// </summary>
        public void Disable(ref int disabled, ref int skipped)
        {
            DisposedThrow();
            foreach (global::Microsoft.Office.Interop.PowerPoint.Hyperlink hyperlink in hyperlinks)
            {
                try
                {
                    if (!string.IsNullOrEmpty(hyperlink.Address))
                    {
                        hyperlink.Address = string.Empty;
                        hyperlink.SubAddress = string.Empty;
                        disabled++;
                    }
                }
                catch
                {
                    skipped++;
                }
                finally
                {
                    // Each enumerated hyperlink is its own COM reference and is released on every
                    // path, including after a caught error.
                    Marshal.FinalReleaseComObject(hyperlink);
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                if (!Disposed && hyperlinks != null)
                {
                    Marshal.FinalReleaseComObject(hyperlinks);
                    hyperlinks = null;
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
    }
}

namespace MsOfficeConverter.Exceptions
{
    // Named by the usings of ExcelApplication and ExcelSheet; the converters throw the framework's exceptions.
    internal static class NamespaceDoc
    {
    }
}
