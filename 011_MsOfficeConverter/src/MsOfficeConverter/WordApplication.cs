/*
 * Wraps a Word automation instance created through COM. The constructor starts Word and derives a
 * revisions mode from settings. Init stores the logger that SetActivePrinter, GetDocuments and
 * Compare use, and silences Word's prompts and background features, so it is called before them.
 * Documents and comparison results are wrapped in classes that carry the same logger. Disposing
 * quits Word without saving and releases the COM reference.
 */
using System;
using Microsoft.Office.Interop.Word;
using MsOfficeConverter.Interfaces;
using MsOfficeConverter.Logging;
using System.Runtime.InteropServices;
using System.Reflection;
using Microsoft.Office.Core;
using System.Diagnostics;
using Microsoft.CSharp.RuntimeBinder;
using System.Linq.Expressions;
using System.Dynamic;
using A;
using Settings = A.A;

namespace MsOfficeConverter
{
    internal class WordApplication :
         Disposable,
         IWordApplication,
         IHasSettableActivePrinter
    {
        _Application app;
        Logger     log;
        /// <summary>
        /// Static, so every instance shares it and each construction overwrites the value set by
        /// the previous one.
        /// </summary>
        static int revMode;
        public WordApplication()
        {
            app = (Application)System.Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("000209FF-0000-0000-C000-000000000046")));
            WdRevisionsMode waAcceptAll;
            // The enum name is built by prefixing the setting, and the parse ignores case; any
            // name that fails to parse leaves RevMode at -1.
            if (Enum.TryParse("wdAccept" + Settings.RevisionsMode, true, out waAcceptAll))
                RevMode = (int)waAcceptAll;
            else
                RevMode = -1;
        }
        public static int RevMode
        {
            get
            {
                return revMode;
            }
            private set
            {
                revMode = value;
            }
        }

        /// <summary>
        /// DisposedThrow guards every member that touches the interop object after Dispose.
        /// </summary>
        public String Version { get { DisposedThrow(); return app.Version;} }
        public String Build { get { DisposedThrow(); return app.Build; } }

        public void SetActivePrinter(string printerName)
        {
            if (app.ActivePrinter != printerName)
            {
                log.Debug("[SetActivePrinter] Current is {0}, set to {1}...", app.ActivePrinter, printerName);
                // WordBasic is late-bound, so the call goes through InvokeMember with parallel
                // name and value arrays, which pass the arguments by name rather than by position.
                var argNames = new[] { "Printer", "DoNotSetAsSysDefault" };
                var args = new object[] { printerName, 1 };
                dynamic wordBasic = app.WordBasic;
                try
                {
                    wordBasic.GetType().InvokeMember("FilePrintSetup", BindingFlags.InvokeMethod, null, wordBasic, args, null, null, argNames);
                }
                finally
                {
                    // Released in finally so the WordBasic reference is freed even when the invoke
                    // throws.
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(wordBasic);
                }

                // The active printer is read again because the late-bound call can return without
                // applying the change; a mismatch is raised as an error.
                if (app.ActivePrinter != printerName) throw new Exception("Not set to " + printerName + ".");
            }
            log.Debug("[SetActivePrinter] Current is {0}.", app.ActivePrinter);
        }
        public void Init(Logger logger)
        {
            DisposedThrow();
            this.log = logger;
            // Forcing automation security off disables macros in documents that are opened later.
            app.AutomationSecurity = MsoAutomationSecurity.msoAutomationSecurityForceDisable;
            app.DisplayAlerts = WdAlertLevel.wdAlertsNone;
            app.Visible = false;
            app.ScreenUpdating = true;
            app.DisplayDocumentInformationPanel = false;
            app.DisplayRecentFiles = false;
            app.PrintPreview = false;
            app.RestrictLinkedStyles = true;
            app.ShowStylePreviews = false;
            app.ShowVisualBasicEditor = false;
            AutoCorrect acorrect = app.AutoCorrect;
            acorrect.DisplayAutoCorrectOptions = false;
            // Child COM objects are released as soon as they are configured, so no reference stays
            // open to keep Word from exiting.
            Marshal.FinalReleaseComObject(acorrect);
            Options options = app.Options;
            options.BackgroundOpen = false;
            options.CheckGrammarAsYouType = false;
            options.CheckSpellingAsYouType = false;
            options.DoNotPromptForConvert = true;
            options.EnableLivePreview = false;
            options.EnableSound = false;
            options.PrintFieldCodes = false;
            options.PrintProperties = false;
            options.SaveNormalPrompt = false;
            options.ShowDevTools = false;
            options.ShowFormatError = false;
            options.UpdateLinksAtOpen = false;
            options.UpdateLinksAtPrint = false;
            options.UpdateFieldsAtPrint = false;
            options.WarnBeforeSavingPrintingSendingMarkup = false;
            Marshal.FinalReleaseComObject(options);
        }

        public IWordDocuments GetDocuments()
        {
            DisposedThrow();
            Documents documents = app.Documents;
            // Throws here rather than handing a null interop object to the wrapper.
            if (documents == null) throw new Exception("Cannot create documents.");
            return new WordDocuments(documents, log);
        }

        public IWordDocument Compare(IWordDocument docOrig, IWordDocument docRev)
        {
            DisposedThrow();
            // Both casts require the concrete WordDocument wrapper, and any other IWordDocument
            // implementation throws InvalidCastException. The result goes into a new document
            // compared word by word, and the string argument is the author name recorded on the
            // revisions.
            Document compared =
            app.CompareDocuments(
            ((global::A.WordDocument)(object)docOrig).InteropDocument,
            ((global::A.WordDocument)(object)docRev).InteropDocument,
            WdCompareDestination.wdCompareDestinationNew,
            WdGranularity.wdGranularityWordLevel,
            true,
            true,
            true,
            true,
            true,
            true,
            true,
            true,
            true,
            true,
            "PERCIVE",
            true);
            return new global::A.WordDocument(compared, log);
        }

        public void Quit()
        {
            // The null check lets Quit run more than once; after the first call, app is null and
            // later calls return at once.
            if (app == null) return;
            try
            {
                object oFalse = WdSaveOptions.wdDoNotSaveChanges;
                // Missing.Value fills the optional format and routing arguments.
                app.Quit(ref oFalse, Missing.Value, Missing.Value);    // Aplikacija je zvana i bez spasavanja 
            }
            finally
            {
                // The reference is released and nulled in finally, even if Word has already exited
                // and Quit throws.
                Marshal.FinalReleaseComObject(app);
                app = null;
            }
        }

        public float MillimetersToPoints(float millimeters)
        {
            DisposedThrow();
            // Word does the conversion, so 25.4 millimetres returns 72 points.
            return app.MillimetersToPoints(millimeters);
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                // Quit runs only on the first dispose, and base.Dispose runs even if Quit throws.
                if (!Disposed)
                    Quit();
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
    };
};
