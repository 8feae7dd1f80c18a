/*
 * Wraps an Excel automation instance created through COM. Init sets the instance up for unattended
 * use: macros disabled, no alerts, hidden and non-interactive. It also records the current
 * printer, and it may open a blank workbook and switch calculation to manual. Init must run before
 * SetActivePrinter, which needs the printer installer and logger that Init assigns, and before
 * GetWorkbooks, whose wrapper otherwise gets a null logger. Dispose closes the blank workbook
 * without saving, then quits Excel and releases the COM object.
 */
using System;
using A;
using Excel = Microsoft.Office.Interop.Excel;
using MsOfficeConverter.Interfaces;
using MsOfficeConverter.Logging;
using MsOfficeConverter.Exceptions;
using Microsoft.Office.Interop.Excel;
using System.Windows.Forms;
using Microsoft.Office.Core;
using System.Runtime.InteropServices;
using System.Globalization;
using MsOfficeConverter.IO;
using System.Diagnostics;
using ConverterSettings = A.A;

namespace MsOfficeConverter.A {
    /// <summary>
    /// Provides MS Excel application services.
    /// </summary>
    internal class ExcelApplication:Disposable, IExcelApplication, IOfficeApplication, IHasSettableActivePrinter {
        /// <summary>
        /// Blank workbook added only when formula calculation is disabled; it stays open while the
        /// application lives and is closed unsaved in Dispose.
        /// </summary>
        private Excel.Workbook __compatability   = null;
        private Excel.Application __application = null;
        private ActivePrinterInstaller __printerInstaller = null;
        private Logger __log = null;

        public ExcelApplication() {
            // Creates the COM server registered under this class id and casts it to
            // Excel.Application; the cast throws if the created object does not implement that
            // interface.
            __application = (Excel.Application)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("00024500-0000-0000-C000-000000000046")));
        }

        /// <summary>
        /// See <see cref="Excel.Application.Version"/>
        /// </summary>
        public string Version {
            get {
                DisposedThrow();
                return __application.Version;
            }
        }

        /// <summary>
        /// See <see cref="Excel.Application.Build"/>
        /// </summary>
        public string Build {
            get {
                DisposedThrow();
                return __application.Build.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// See <see cref="Process.Id"/>
        /// </summary>
        public int ProcessId {
            get {
                DisposedThrow();
                // Derives the process id from Excel's main window handle rather than from a
                // process object.
                return SharedMemoryState.GetWindowProcessId(__application.Hwnd);
            }
        }
        
        /// <summary>
        /// See <see cref="Excel.Application.MapPaperSize"/>.
        /// </summary>
        public bool AutoScalePaperSize { 
            get { 
                return __application.MapPaperSize; 
            } 
            set { 
                __application.MapPaperSize = value; 
            } 
        }

        /// <summary>
        /// <see cref="IExcelApplication.Init"/> for details.
        /// </summary>
        public void Init(Logger logger) {
            DisposedThrow();
            __log = logger;

            // ForceDisable turns off macros in files opened through automation, and with
            // DisplayAlerts false Excel takes the default answer instead of showing prompts.
            __application.AutomationSecurity = MsoAutomationSecurity.msoAutomationSecurityForceDisable;
            __application.DisplayAlerts = false;
            __application.Visible = false;
            __application.ScreenUpdating = true;

            __application.DisplayDocumentInformationPanel = false;
            __application.DisplayFullScreen = false;
            __application.DisplayInfoWindow = false;
            __application.DisplayRecentFiles = false;
            __application.DisplayScrollBars = false;
            __application.DisplayStatusBar = false;
            __application.EnableAnimations = false;
            __application.EnableLargeOperationAlert = false;
            __application.Interactive = false;
            __application.ShowStartupDialog = false;

            // The AutoCorrect object is released right after the change so no extra reference to
            // it stays alive.
            var ac = __application.AutoCorrect;
            ac.DisplayAutoCorrectOptions = false;
            Marshal.FinalReleaseComObject(ac);

            // printer
            __printerInstaller = new ActivePrinterInstaller(__application.ActivePrinter, new Utils(__log));

            // compatibility mode
            if(ConverterSettings.DisableExcelFormula) {
                // A workbook is opened here, before calculation is switched to manual, and kept
                // open until Dispose.
                __compatability = __application.Workbooks.Add();
                __application.Calculation = Excel.XlCalculation.xlCalculationManual;
                __log.Debug("Excel Formula calculation is disabled");
            }

        }

        /// <summary>
        /// <see cref="IExcelApplication.Quit"/> for details.
        /// </summary>
        public void Quit() {
            // Safe to call more than once: after the first call the field is null. The COM object
            // is released and the field cleared even if Quit throws.
            if(__application == null) {
                return;
            }

            try {
                __application.Quit();
            } finally {
                Marshal.FinalReleaseComObject(__application);
                __application = null;
            }
        }

        /// <summary>
        /// Set new active printer.
        /// </summary>
        /// <param name="printerName">
        /// Printer name to set (<see cref="Printing.PrinterSettings.PrinterName"/>).
        /// </param>
        /// <returns>
        /// <see cref="IOfficeApplication.SetActivePrinter"/> for details.
        /// </returns>
        public void SetActivePrinter(string printerName) {
            // The requested name is first mapped to an installed printer name. The value is read
            // back after setting it, and a mismatch means Excel rejected it, which throws.
            string printerToSet = __printerInstaller.GetPrinterNameLike(printerName);

            if(__application.ActivePrinter != printerToSet) {
                __log.Debug("Changing active printer from {0} to {1}", __application.ActivePrinter, printerToSet);
                __application.ActivePrinter = printerToSet;

                if(__application.ActivePrinter != printerToSet) {
                    throw new Exception("Cannot set new active printer " + printerToSet + " (maybe it is not installed?).");
                }
            }

            __log.Debug("Using active printer: {0}.", __application.ActivePrinter);
        }

        /// <summary>
        /// See <see cref="Excel.Application.Workbooks"/>.
        /// </summary>
        public IExcelWorkbooks GetWorkbooks() {
            // Each call returns a new wrapper around the current Workbooks collection.
            DisposedThrow();

            Workbooks workbooks = __application.Workbooks; // Implicit call to Excel.Application.Workbooks
            if(workbooks == null) {
                throw new Exception("Cannot get workbooks collection (Excel is corrupted maybe).");
            }
            return new ExcelWorkbooks(workbooks, __log);
        }

        /// <summary>
        /// The blank workbook is marked saved and closed without saving changes, and it is released
        /// even if Close throws. Quit then runs, and base.Dispose runs even if either step fails.
        /// </summary>
        protected override void Dispose(bool disposing) {
            try {
                if(!Disposed) {
                    if(__compatability != null) {
                        try {
                            __compatability.Saved = true;
                            __compatability.Close(false, Type.Missing, false);
                        } finally {
                            Marshal.FinalReleaseComObject(__compatability);
                            __compatability = null;
                        }
                    }
                    Quit();
                }
            } finally {
                base.Dispose(disposing);
            }
        }
    }
}
