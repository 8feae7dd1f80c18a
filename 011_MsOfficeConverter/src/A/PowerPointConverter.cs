namespace A {
    using MsOfficeConverter;
    using MsOfficeConverter.Data;
    using MsOfficeConverter.Factories;
    using MsOfficeConverter.Interfaces;
    using MsOfficeConverter.Logging;

    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Threading;

    internal class PowerPointConverter : OfficeConverterBase {
        private const int RpcCallRejected = -2147418111;
        private const int RpcSystemCallFailed = -2147417856;
        private IPowerPointApplication application;
        private IPowerPointPresentation presentation;
        private int[] visibleSlides;

        public PowerPointConverter(Logger log) : base(log) {
        }

        public override OfficeFileFormat ConverterType {
            get { return OfficeFileFormat.PowerPoint; }
        }

        public override bool IsInitialized {
            get { return this.application != null; }
        }

        public override bool HasOpenDocument {
            get { return this.presentation != null; }
        }

        public override bool DocumentHasPassword {
            get { return this.presentation != null && this.presentation.HasPassword; }
        }

        public override bool IsCommonProcess {
            get { return !global::A.A.IsMultiUserMode; }
        }

        protected override IOfficeDocument Document {
            get { return this.presentation; }
        }

        protected override int PrepareDocument() {
            return this.presentation.InvalidateSignatures();
        }

        protected override void DisableExternalHyperlinks() {
            int disabled = 0, remaining = 0;
            try {
                using (IPowerPointSlides slides = this.presentation.GetSlides()) {
                    foreach (IPowerPointSlide slide in slides) {
                        using (slide) {
                            using (IPowerPointHyperlinks hyperlinks = slide.GetHyperlinks()) {
                                hyperlinks.Disable(ref disabled, ref remaining);
                            }
                        }
                    }
                }

                this.Log.Debug(MD.B(6818), disabled, remaining);
            } catch (Exception ex) {
                this.Log.Warn(MD.B(6895) + ex.Message);
            }
        }

        protected override OutputFileFormat ResolveOutputFormat(string fileName, OfficeFeature feature) {
            return OutputFileFormat.Unsupported;
        }

        protected override void SaveDocumentAs(string fileName, OutputFileFormat format) {
            throw new NotSupportedException(MD.B(21291));
        }

        protected override WorkbookShapes ExtractShapes(string fileName, OutputFileFormat format, string outputFolder) {
            throw new NotSupportedException(MD.B(21382));
        }

        protected override void CloseOfficeDocument() {
            if (this.presentation == null) {
                return;
            }

            try {
                this.presentation.Dispose();
            } finally {
                this.presentation = null;
                visibleSlides = null;
            }
        }

        protected override int CountPages() {
            if (this.Options.PowerPointRenderHiddenSlides) {
                return GetSlideCount();
            }

            if (this.visibleSlides == null) {
                this.visibleSlides = GetVisibleSlideNumbers();
            }

            return this.visibleSlides.Length;
        }

        protected override List<SheetInfo> ReadSheets() {
            return null;
        }

        protected override void ExportDocument(string outputFile, int page, ConvertOptions options) {
            base.ExportDocument(outputFile, page, options);
            if (page != -1) {
                // map all pages visible in the UI
                if (!this.Options.PowerPointRenderHiddenSlides) {
                    if (this.visibleSlides == null) {
                        this.visibleSlides = GetVisibleSlideNumbers();
                    }

                    page = page - 1;
                    if (page >= visibleSlides.Length || page < 0) {
                        throw new System.ArgumentException(MD.B(2038));
                    }

                    page = this.visibleSlides[page];
                }
            }

            this.presentation.ExportToPdf(outputFile, page, options);
        }

        protected override CompareResult CompareFiles(string originalFile, string revisedFile, string outputFile, string author, string password, bool flag) {
            throw new NotSupportedException(MD.B(21469));
        }

        protected override DocumentRevisions ReadRevisions(int start, int count) {
            throw new NotSupportedException(MD.B(21576));
        }

        protected override void QuitApplication() {
            if (this.application == null) {
                return;
            }

            try {
                this.application.Dispose();
            } finally {
                this.application = null;
            }
        }

        protected override void OpenDocumentCore(string fileName, string password, bool readOnly) {
            base.OpenDocumentCore(fileName, password, readOnly);
            using (IPowerPointPresentations presentations = this.application.GetPresentations()) {
                this.Log.Debug(MD.B(21699), readOnly, presentations.Count);
                this.presentation = presentations.Open(fileName, password, readOnly);
                this.Log.Debug(MD.B(21851), presentations.Count);
                this.presentation.SetActivePrinter(MD.B(8052)); // https://stackoverflow.com/questions/1667743/powerpoint-application-activeprinter-vs-options-printerdriver
            }
        }

        protected override void StartApplication() {
            if (this.application != null) {
                return;
            }

            Stopwatch stopwatch = Stopwatch.StartNew();
            this.Log.Debug(MD.B(21962));
            int retries = RetryCount;
            while (retries-- > 0) {
                using (Mutex mutex = new Mutex(false, MD.B(22039))) {
                    Process[] processes = Process.GetProcessesByName(MD.B(22126));
                    var processIds = processes.Select(process => process.Id).ToList();
                    this.Log.Debug(MD.B(22143), string.Join(MD.B(8262), processIds));
                    try {
                        mutex.WaitOne();
                        this.CreateApplication();
                        if (global::A.A.IsMultiUserMode) {
                            break;
                        }

                        processes = Process.GetProcessesByName(MD.B(22126));
                        processIds = processes.Select(process => process.Id).ToList();
                        if (processIds.Count == 1) {
                            break; // OK - only one instance is running and it's ours
                        }

                        this.Log.Warn(MD.B(22226), processIds.Count);
                        this.CloseProcesses(processIds);
                        this.application = null;
                    } catch (COMException ex) {
                        if (global::A.A.IsMultiUserMode) {
                            throw;
                        }

                        int attempt = RetryCount - retries;
                        this.Log.Warn(MD.B(22374), attempt, ex.Message);
                        if (retries == 0 || (ex.ErrorCode != RpcCallRejected && ex.ErrorCode != RpcSystemCallFailed)) {
                            throw;
                        }

                        processes = Process.GetProcessesByName(MD.B(22126));
                        processIds = processes.Select(process => process.Id).ToList();
                        this.CloseProcesses(processIds);
                        this.CreateApplication();

                        processes = Process.GetProcessesByName(MD.B(22126));
                        processIds = processes.Select(process => process.Id).ToList();
                        if (processIds.Count == 1) {
                            break; // OK - only one instance is running and it's ours
                        }

                        this.Log.Warn(MD.B(22499), processIds.Count);
                        this.CloseProcesses(processIds);
                        this.application = null;
                    } catch (AbandonedMutexException ex) {
                        this.Log.Warn(ex.Message);
                    } finally {
                        mutex.ReleaseMutex();
                    }
                }
            }

            if (this.application == null) {
                throw new System.Runtime.InteropServices.COMException(MD.B(22657), ErrorFail);
            }

            this.ProcessId = this.application.ProcessId;
            this.Log.Debug(MD.B(22768), this.application.Version, this.application.Build, this.ProcessId, stopwatch.ElapsedMilliseconds);
        }

        private int[] GetVisibleSlideNumbers() {
            int[] result;
            using (IPowerPointSlides slides = this.presentation.GetSlides()) {
                int count = slides.Count;
                List<int> numbers = new List<int>(count);
                foreach (IPowerPointSlide slide in slides) {
                    using (slide) {
                        if (!slide.IsHidden()) {
                            numbers.Add(slide.SlideNumber);
                        }
                    }
                }

                result = numbers.ToArray();
            }

            return result;
        }

        private int GetSlideCount() {
            using (IPowerPointSlides slides = this.presentation.GetSlides()) {
                return slides.Count;
            }
        }

        private void CreateApplication() {
            this.application = PowerPointFactory.CreatePowerPointApplication();
            this.application.Init(this.Log);
        }

        private void CloseProcesses(List<int> processIds) {
            if (processIds.Count == 0) {
                return;
            }

            this.Log.Debug(MD.B(22936), string.Join(MD.B(8262), processIds));
            foreach (int processId in processIds) {
                this.Log.Debug(MD.B(23043), processId);
                this.EnsureProcessExited(processId);
            }
        }
    }
}
