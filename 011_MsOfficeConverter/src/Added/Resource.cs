/*
 * Supplies every fixed text of the command-line front end as a read-only property. These include
 * command keywords and option switches, usage lines, argument errors, composite format strings
 * with {0} and {1} placeholders, log labels that a value is appended to, file names and registry
 * paths. Every property except the last two returns a literal. Those two ask the runtime for the
 * user's and the machine's application data folders on each read.
 */
using System;

namespace MsOfficeConverter
{
    /// <summary>
    /// Command keywords, options, messages and formats of Program.Main.
    /// </summary>
    internal static class Resource
    {
        /// <summary>
        /// The keywords written as the first argument in the usage lines below. CopyAndConvert and
        /// Windows7hangfix are keywords too, despite lacking the Action prefix.
        /// </summary>
        public static string ActionConvert { get { return "convert"; } }
        public static string ActionInfo { get { return "info"; } }
        public static string ActionSaveAs { get { return "saveas"; } }
        public static string ActionCompare { get { return "compare"; } }
        public static string ActionExportShapes { get { return "exportshapes"; } }
        public static string CopyAndConvert { get { return "copyandconvert"; } }
        public static string Windows7hangfix { get { return "windows7hangfix"; } }
        /// <summary>
        /// Option switches include their leading dash. Per the usage text, all of them take a
        /// following value except -disableexcelformula and -multiusermode.
        /// </summary>
        public static string LogDir { get { return "-logdir"; } }
        public static string TempDir { get { return "-tempdir"; } }
        public static string LogFile { get { return "-logfile"; } }
        public static string OutDir { get { return "-outdir"; } }
        public static string LogLevel { get { return "-loglevel"; } }
        public static string DisableExcelFormula { get { return "-disableexcelformula"; } }
        public static string MultiUserMode { get { return "-multiusermode"; } }
        public static string UsageStart { get { return "Usage:"; } }
        /// <summary>
        /// The first usage line documents the -loglevel numbers: 1 for warnings, 2 for info, 3 for
        /// debug.
        /// </summary>
        public static string UsageConvertInfo { get { return "  MsOfficeConverter convert <pipeName> [-logdir <dir>] [-logfile <file>] [-tempdir <dir>] [-outdir <name>] [-loglevel <n>] [-disableexcelformula] [-multiusermode]"; } }
        public static string UsageConvertUsage { get { return "      serves the conversion requests of the named pipe <pipeName> (-loglevel: 1 warnings, 2 info, 3 debug)"; } }
        public static string UsageConvertLogic { get { return "  MsOfficeConverter <file> [password] | copyandconvert <page> <file> [password] | windows7hangfix [-logdir <dir>] [-loglevel <n>]"; } }
        public static string UsageInfoUsage { get { return "  MsOfficeConverter info <file> [password]"; } }
        public static string UsageSaveAs { get { return "  MsOfficeConverter saveas <file> <destination>"; } }
        public static string UsageExportShapes { get { return "  MsOfficeConverter exportshapes <file> <outdir> <format> [sheet]"; } }
        public static string UsageDiff { get { return "  MsOfficeConverter compare <original> <revised> <result>"; } }
        /// <summary>
        /// Each error text names the option or command whose argument was missing or invalid, and
        /// is printed as it stands, with no placeholder.
        /// </summary>
        public static string PrintErrorFileArg { get { return "Error: the pipe name is missing."; } }
        public static string ErrorLogDir { get { return "Error: -logdir needs a folder."; } }
        public static string ErrorTempDir { get { return "Error: -tempdir needs a folder."; } }
        public static string ErrorLogFile { get { return "Error: -logfile needs a file."; } }
        public static string ErrorOutDir { get { return "Error: -outdir needs a name."; } }
        public static string ErrorLogLevel { get { return "Error: -loglevel needs a number."; } }
        public static string ErrorInfoArgs { get { return "Error: info needs a file."; } }
        public static string ErrorCopyAndConvertArgs { get { return "Error: copyandconvert needs a page number and a file."; } }
        public static string ErrorInvalidPageNumber { get { return "Error: the page number is not valid."; } }
        public static string ErrorSaveAs { get { return "Error: saveas needs a file and a destination."; } }
        public static string ErrorCompareArgs { get { return "Error: the arguments are missing."; } }
        /// <summary>
        /// Composite formats for string.Format. For example, string.Format(PrintInfoFormat, "a",
        /// "b") gives "[a] MsOfficeConverter b".
        /// </summary>
        public static string PrintInfoFormat { get { return "[{0}] MsOfficeConverter {1}"; } }
        public static string PrintInfoFormat2 { get { return "[{0}] Input: {1}"; } }
        /// <summary>
        /// PrintResultPath and PrintOutdir have the same text, so their output is identical.
        /// </summary>
        public static string PrintResultPath { get { return "Result: {0}"; } }
        public static string PrintLoadFailure { get { return "Password: {0}"; } }
        public static string PrintDestination { get { return "Destination: {0}"; } }
        public static string PrintOutdir { get { return "Result: {0}"; } }
        public static string PrintOutput { get { return "Pages: {0}"; } }
        public static string PrintShapesOutdir { get { return "Shapes: {0}"; } }
        public static string PrintSheetsCount { get { return "Sheets: {0}"; } }
        public static string PrintFinished { get { return "Finished."; } }
        public static string FinalErrorMessageFormat { get { return "Error: {0}"; } }
        /// <summary>
        /// Has no placeholder, so the exception text is appended after it. UnhandledExceptionFormat
        /// below carries a {0} instead.
        /// </summary>
        public static string LogUnhandledExceptionFormat { get { return "Unhandled exception: "; } }
        /// <summary>
        /// Returns the word "none", not an empty string.
        /// </summary>
        public static string String_Empty { get { return "none"; } }
        public static string String_Document { get { return "Document"; } }
        public static string String_Dash { get { return "-"; } }
        public static string String_Temp { get { return "_temp"; } }
        public static string String_Unknown { get { return "unknown"; } }
        public static string String_Plus { get { return "+"; } }
        public static string String_Colon { get { return ": "; } }
        /// <summary>
        /// Space and Char_Space are both a one-space string. The Char_ members are strings, not
        /// chars. The opening bracket carries a leading space, so "name" + " [" + "x" + "]" gives
        /// "name [x]".
        /// </summary>
        public static string Space { get { return " "; } }
        public static string Char_Space { get { return " "; } }
        public static string Char_OpeningSquareBracket { get { return " ["; } }
        public static string Char_ClosingSquareBracket { get { return "]"; } }
        /// <summary>
        /// Includes the leading dot, so it can be appended to a file name as is.
        /// </summary>
        public static string jpg { get { return ".jpg"; } }
        public static string renderopt_bin { get { return "renderopt.bin"; } }
        public static string ResultJson { get { return "result.json"; } }
        public static string DocumentInfo { get { return "Document: {0}"; } }
        public static string InitializeExporter { get { return "Initializing the converters..."; } }
        /// <summary>
        /// {0} takes the converter count and {1} the elapsed milliseconds.
        /// </summary>
        public static string InitializeExporterCompleted { get { return "{0} converters initialized in {1} ms"; } }
        public static string CallLoadDocument { get { return "Serving the pipe..."; } }
        public static string CallLoadDocumentFinished { get { return "Pipe closed."; } }
        public static string UnhandledExceptionFormat { get { return "Unhandled exception: {0}"; } }
        public static string ApplicationCompleted { get { return "Application completed."; } }
        public static string RevisionsInfoFormat { get { return "Revisions: {0}"; } }
        public static string StartHangFixOperation { get { return "Starting Word once..."; } }
        public static string HangFixConverterPidFormat { get { return "Word PID: {0}"; } }
        public static string HangFixCompleted { get { return "Word started and quit."; } }
        /// <summary>
        /// These labels end in a colon and a space, or in a suffix such as " GB", so a value is
        /// concatenated directly without further formatting.
        /// </summary>
        public static string VersionInfo { get { return "Version: "; } }
        public static string OSInfoFormat { get { return "OS: "; } }
        public static string Is64bit { get { return " (64-bit)"; } }
        public static string Is32bit { get { return " (32-bit)"; } }
        public static string DotNetInfoFormat { get { return ".NET: "; } }
        public static string ProcessorLogInfoFormat { get { return "Processors: "; } }
        public static string RAMLogInfoFormat { get { return "RAM: "; } }
        public static string RAMAvailableLogInfoFormat { get { return "RAM available: "; } }
        /// <summary>
        /// The standard two-decimal numeric format: 15.6789 formatted with "F2" and followed by
        /// GigabyteUnit reads "15.68 GB" under an invariant-style culture.
        /// </summary>
        public static string FloatFormat2 { get { return "F2"; } }
        public static string GigabyteUnit { get { return " GB"; } }
        /// <summary>
        /// {0} takes the drive, and the free space is appended after the colon.
        /// </summary>
        public static string DriveInfoLogFormat { get { return "Drive {0} free: "; } }
        public static string DriveErrorFormat { get { return "Cannot read the drives: {0}"; } }
        public static string UICultureLogInfo { get { return "Culture: "; } }
        public static string TimeZoneInfoFormat { get { return "Time zone: "; } }
        public static string FormatUTP { get { return "UTC"; } }
        public static string DateFormatInfoFormat { get { return "Date format: "; } }
        /// <summary>
        /// Starts with a comma, so appending it to the date-format text gives "Date format: x, time
        /// format: y".
        /// </summary>
        public static string TimeFormatInfoFormat { get { return ", time format: "; } }
        public static string UserNameInfoFormat { get { return "User: "; } }
        public static string UserSIDInfoFormat { get { return "User SID: "; } }
        public static string UserRoleInfoFormat { get { return "Administrator: "; } }
        public static string InteractiveInfoFormat { get { return "Interactive: "; } }
        public static string VirtualMemoryInfoFormat { get { return "Paging file: "; } }
        public static string MemoryInfoMBSuffix { get { return " MB"; } }
        public static string MemoryInfoInitialSearch { get { return "pagefile"; } }
        public static string OfficeReleaseInfoFormat { get { return "Office: "; } }
        public static string RegistryInfoFormat { get { return "Office registry:"; } }
        public static string PrintersInfoFormat { get { return "Printers:"; } }
        public static string DefaultPrinterInfo { get { return "Default printer: "; } }
        public static string TempPathInfoFormat { get { return "Temporary folder: "; } }
        public static string Log_ErrorWhileGettingHostEnviromentInfoFormat { get { return "Cannot read the host environment: {0}"; } }
        public static string DirectlyExists { get { return "Folder {0} exists."; } }
        public static string DirectoryCreated { get { return "Folder {0} created."; } }
        public static string DirectoryNotExistsFormat { get { return "Folder {0} cannot be created: {1}"; } }
        public static string CanceledByUser { get { return "Canceled by the user."; } }
        public static string CancelOperation { get { return "Canceling..."; } }
        public static string CancelOperationFinished { get { return "Canceled."; } }
        public static string ImpossibleCancelOperationFormat { get { return "Cannot cancel: {0}"; } }
        /// <summary>
        /// Registry paths are relative and carry no hive, so the code opening them decides between
        /// the current user and the local machine.
        /// </summary>
        public static string RegKeyPathOfficePackages { get { return @"SOFTWARE\Microsoft\Office\ClickToRun\Configuration"; } }
        public static string PackageCodeRegKeyName { get { return "ProductReleaseIds"; } }
        public static string DisplayNameRegKeyName { get { return "ProductName"; } }
        /// <summary>
        /// A text to search for in product names or release ids.
        /// </summary>
        public static string Version2016SearchString { get { return "2016"; } }
        public static string WarnOfficePackagesNotFound { get { return "no Office package found"; } }
        /// <summary>
        /// RegKeyPath is fixed to the 16.0 key, while RegKeyPathAllUsers has no version part.
        /// </summary>
        public static string RegKeyPath { get { return @"Software\Microsoft\Office\16.0\Common\General"; } }
        public static string RegKeyPathAllUsers { get { return @"Software\Microsoft\Office\Common\General"; } }
        /// <summary>
        /// RegKeyHeaderPathValue and HeaderPathPropertyName both return "Path".
        /// </summary>
        public static string RegKeyHeaderPathValue { get { return "Path"; } }
        public static string HeaderPathPropertyName { get { return "Path"; } }

        // The user's and the machine's application data folders, which Office automation needs to exist.
        public static string FoldeApplicationDataPath { get { return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify); } }
        /// <summary>
        /// DoNotVerify returns both paths even when the folder does not exist yet. With the default
        /// option an empty string would come back instead.
        /// </summary>
        public static string FolderCommonApplicationDataPath { get { return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolderOption.DoNotVerify); } }
    }
}
