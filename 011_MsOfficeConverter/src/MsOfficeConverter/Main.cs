/*
 * Command-line entry point that picks an action from the first argument and runs it against an
 * Office document: a named-pipe conversion session, page counting, page-to-image conversion,
 * revision info, save-as, document comparison, shape export, or a converter start-up check. Main
 * parses the remaining arguments, sets process-wide values on Common, and calls one action method.
 * Each action stores a new logger in the shared static field before anything else runs, because
 * LogNETConfigurationInfo and EnsureDirectoryExists write through it. Main's finally block
 * disposes that logger and restores the console streams if they were sent to a log file. Exit code
 * 0 means success, 1 means bad arguments, and 2 means an exception.
 */
using Microsoft.VisualBasic.Devices;
using Microsoft.Win32;
using MsOfficeConverter.Data;
using MsOfficeConverter.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Printing;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Security.Principal;
using System.Text;
using Logger = MsOfficeConverter.Logging.Logger;
using Common = A.A;

namespace MsOfficeConverter
{
    class Program
    {
        /// <summary>
        /// Returned by Main on success; the success path returns the literal 0, which has the same
        /// value.
        /// </summary>
        const int ConversionSucceeded = 0;
        /// <summary>
        /// Returned by every argument-validation failure, after the usage text has been printed.
        /// </summary>
        const int CannotLoadConfiguration = 1;
        /// <summary>
        /// Returned when an action throws, and also placed in Environment.ExitCode by the
        /// unhandled-exception handler.
        /// </summary>
        const int ConversionFailed = 2;
        const string ConverterName = "Converter";
        /// <summary>
        /// Kept static so the Ctrl+C handler myHandler can reach the running server and close its
        /// connection while DoConvert is blocked in Run.
        /// </summary>
        static global::A.NamedPipeRequestServer callLoadDocument;
        /// <summary>
        /// Shared by every method here: each action method assigns a new logger, and Main's finally
        /// disposes it and sets it back to null.
        /// </summary>
        static Logger logger;

        /// <summary>
        /// Returns 0, 1 or 2 as described by the constants above; the first argument is matched
        /// case-insensitively against the action names, and anything unmatched is treated as a
        /// document path for page counting.
        /// </summary>
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                PrintUsage();
                return CannotLoadConfiguration;
            }

            // Written before any log-file redirection, so this line always goes to the real
            // standard output.
            Console.WriteLine(Resource.PrintInfoFormat, GetProcessId(), string.Join(Resource.Space, args));
            // Subscribed only for the duration of this call and removed in the finally block
            // below.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            // Stays null unless the convert action is given a log file; the finally block uses
            // that null check to decide whether to restore the console streams.
            StreamWriter logStreamWriter = null;
            try
            {
                if (args[0].Equals(Resource.ActionConvert, StringComparison.OrdinalIgnoreCase))
                {
                    if (args.Length < 2)
                    {
                        Console.WriteLine(Resource.PrintErrorFileArg);
                        PrintUsage();
                        return CannotLoadConfiguration;
                    }

                    string outputDir = null, logDir = null;
                    string logFile = null;
                    int loglevel = 0;
                    // Options start at index 2 because args[1] is the input path; options that
                    // take a value consume the next element with ++i, and unrecognised arguments
                    // are silently skipped.
                    for (int i = 2; i < args.Length; i++)
                    {
                        if (args[i].Equals(Resource.LogDir, StringComparison.OrdinalIgnoreCase))
                        {
                            // True when this option is the last argument, so no value follows it.
                            // With 4 arguments and the option at index 3, 3 > 2 rejects it; at
                            // index 2, the value is args[3].
                            if (i > args.Length - 2)
                            {
                                Console.WriteLine(Resource.ErrorLogDir);
                                PrintUsage();
                                return CannotLoadConfiguration;
                            }

                            logDir = Environment.ExpandEnvironmentVariables(args[++i]);
                        }
                        else if (args[i].Equals(Resource.TempDir, StringComparison.OrdinalIgnoreCase))
                        {
                            if (i > args.Length - 2)
                            {
                                Console.WriteLine(Resource.ErrorTempDir);
                                PrintUsage();
                                return CannotLoadConfiguration;
                            }

                            Common.TempFilePath = Environment.ExpandEnvironmentVariables(args[++i]);

                            // Creates the folder, and any missing parents, up front; no error is
                            // raised if it already exists.
                            DirectoryInfo tempDir = Directory.CreateDirectory(Common.TempFilePath);
                        }
                        else if (args[i].Equals(Resource.LogFile, StringComparison.OrdinalIgnoreCase))
                        {
                            if (i > args.Length - 2)
                            {
                                Console.WriteLine(Resource.ErrorLogFile);
                                PrintUsage();
                                return CannotLoadConfiguration;
                            }

                            logFile = Environment.ExpandEnvironmentVariables(args[++i]);
                        }
                        else if (args[i].Equals(Resource.OutDir, StringComparison.OrdinalIgnoreCase))
                        {
                            if (i > args.Length - 2)
                            {
                                Console.WriteLine(Resource.ErrorOutDir);
                                PrintUsage();
                                return CannotLoadConfiguration;
                            }

                            outputDir = args[++i];
                        }
                        else if (args[i].Equals(Resource.LogLevel, StringComparison.OrdinalIgnoreCase))
                        {
                            if (i > args.Length - 2)
                            {
                                Console.WriteLine(Resource.ErrorLogLevel);
                                PrintUsage();
                                return CannotLoadConfiguration;
                            }

                            // When parsing fails, TryParse sets loglevel to 0, so DoConvert leaves
                            // the logger's default level in place.
                            int.TryParse(args[++i], out loglevel);
                        }
                        else if (args[i].Equals(Resource.DisableExcelFormula, StringComparison.OrdinalIgnoreCase))
                        {
                            Common.DisableExcelFormula = true;
                        }
                        else if (args[i].Equals(Resource.MultiUserMode, StringComparison.OrdinalIgnoreCase))
                        {
                            Common.IsMultiUserMode = true;
                        }
                    }

                    String inputPath = args[1];

                    if (!string.IsNullOrEmpty(logFile))
                    {
                        // Once redirected, all Console output, including the logger's console
                        // echo, goes to this file; AutoFlush keeps the file current if the process
                        // dies.
                        logStreamWriter = new StreamWriter(logFile);
                        logStreamWriter.AutoFlush = true;
                        Console.SetOut(logStreamWriter);
                        Console.SetError(logStreamWriter);
                        Console.WriteLine(Resource.PrintInfoFormat2, GetProcessId(), inputPath);
                    }

                    // Any exception here is logged by DoConvert and rethrown, so it reaches the
                    // catch below and produces ConversionFailed.
                    DoConvert(inputPath, outputDir, logDir, loglevel);
                }
                else if (args[0].Equals(Resource.Windows7hangfix, StringComparison.OrdinalIgnoreCase))
                {
                    string logDir = null;
                    int loglevel = 0;
                    if (args.Length > 1)
                    {
                        // Steps two at a time and assumes flag/value pairs start at index 1; an
                        // unrecognised flag also skips the element after it.
                        for (int i = 1; i < args.Length; i += 2)
                        {
                            if (args[i].Equals(Resource.LogDir, StringComparison.OrdinalIgnoreCase))
                            {
                                if (i > args.Length - 2)
                                {
                                    Console.WriteLine(Resource.ErrorLogDir);
                                    PrintUsage();
                                    return CannotLoadConfiguration;
                                }

                                // Reads args[i + 1] without advancing i; the loop's step of 2
                                // moves past the value.
                                logDir = Environment.ExpandEnvironmentVariables(args[i + 1]);
                            }
                            else if (args[i].Equals(Resource.LogLevel, StringComparison.OrdinalIgnoreCase))
                            {
                                if (i > args.Length - 2)
                                {
                                    Console.WriteLine(Resource.ErrorLogLevel);
                                    PrintUsage();
                                    return CannotLoadConfiguration;
                                }

                                int.TryParse(args[i + 1], out loglevel);
                            }
                        }
                    }

                    Windows7hangfix(logDir, loglevel);
                }
                else if (args[0].Equals(Resource.ActionInfo, StringComparison.OrdinalIgnoreCase))
                {
                    if (args.Length < 2)
                    {
                        Console.WriteLine(Resource.ErrorInfoArgs);
                        PrintUsage();
                        return CannotLoadConfiguration;
                    }

                    // The password is optional; a missing one becomes an empty string, not null.
                    string password = args.Length > 2 ? args[2] : string.Empty;
                    Info(args[1], password);
                }
                else if (args[0].Equals(Resource.CopyAndConvert, StringComparison.OrdinalIgnoreCase))
                {
                    if (args.Length < 3)
                    {
                        Console.WriteLine(Resource.ErrorCopyAndConvertArgs);
                        PrintUsage();
                        return CannotLoadConfiguration;
                    }

                    // Expected layout: args[1] is the page number (0 converts every page), args[2]
                    // is the document, and args[3] is an optional password.
                    int pageNumber;
                    if (!int.TryParse(args[1], out pageNumber) && pageNumber >= -1)
                    {
                        Console.WriteLine(Resource.ErrorInvalidPageNumber);
                        PrintUsage();
                        return CannotLoadConfiguration;
                    }

                    string password = args.Length > 3 ? args[3] : string.Empty;

                    // The password is passed by ref: CopyAndConvert clears it when the document
                    // turns out not to be protected, and the next line reports on that.
                    string result = CopyAndConvert(args[2], pageNumber, ref password);
                    Console.WriteLine(Resource.PrintResultPath, result);
                    // The second format argument depends on whether the password was cleared or
                    // was empty from the start.
                    Console.WriteLine(Resource.PrintLoadFailure, string.IsNullOrEmpty(password) ? Resource.String_Empty : string.Empty);
                }
                else if (args[0].Equals(Resource.ActionSaveAs, StringComparison.OrdinalIgnoreCase))
                {
                    if (args.Length < 3)
                    {
                        Console.WriteLine(Resource.ErrorSaveAs);
                        PrintUsage();
                        return CannotLoadConfiguration;
                    }

                    string destination = args[2];
                    SaveAs(args[1], destination);
                    Console.WriteLine(Resource.PrintDestination, destination);
                }
                else if (args[0].Equals(Resource.ActionCompare, StringComparison.OrdinalIgnoreCase))
                {
                    if (args.Length < 4)
                    {
                        Console.WriteLine(Resource.ErrorCompareArgs);
                        PrintUsage();
                        return CannotLoadConfiguration;
                    }

                    // Layout: args[1] is the old document, args[2] is the new one, and args[3] is
                    // where the comparison result is written.
                    string oldPath = args[3];
                    int resultPagesCount = Compare(args[1], args[2], oldPath);
                    Console.WriteLine(Resource.PrintOutdir, args[3]);
                    Console.WriteLine(Resource.PrintOutput, resultPagesCount);
                }
                else if (args[0].Equals(Resource.ActionExportShapes, StringComparison.OrdinalIgnoreCase))
                {
                    if (args.Length < 4)
                    {
                        Console.WriteLine(Resource.ErrorCompareArgs);
                        PrintUsage();
                        return CannotLoadConfiguration;
                    }

                    // args[2] is the output folder, args[3] is the shape types to exclude, and the
                    // optional args[4] is the shape names to exclude (null when absent).
                    ExportShapes(args[1], args[2], args[3], args.Length > 4 ? args[4] : null);
                    Console.WriteLine(Resource.PrintShapesOutdir, args[2]);
                }
                else
                {
                    // Default action: args[0] is the document path and args[1] is an optional
                    // password, so no keyword is needed for page counting.
                    string password = args.Length > 1 ? args[1] : string.Empty;
                    int count = CountPages(args[0], ref password, out int sheetsCount);
                    Console.WriteLine(Resource.PrintOutput, count);
                    if (sheetsCount > 0)
                    {
                        // The sheet count is printed only for documents that report at least one
                        // sheet.
                        Console.WriteLine(Resource.PrintSheetsCount, sheetsCount);
                    }
                    Console.WriteLine(Resource.PrintLoadFailure, string.IsNullOrEmpty(password) ? Resource.String_Empty : string.Empty);
                }

                Console.WriteLine(Resource.PrintFinished);
                Console.WriteLine();
                return 0;
            }
            catch (Exception ex)
            {
                // Null when the failure happened before an action created its logger, for example
                // while parsing options or opening the log file.
                if (logger != null)
                {
                    logger.Error(ex, Resource.FinalErrorMessageFormat, ex.Message);
                }
                Console.WriteLine(Resource.FinalErrorMessageFormat, ex.Message);
                return ConversionFailed;
            }
            finally
            {
                AppDomain.CurrentDomain.UnhandledException -= CurrentDomain_UnhandledException;

                if (logger != null)
                {
                    // Cleared after disposal so the unhandled-exception handler, if it still
                    // fires, falls back to writing to the console.
                    logger.Dispose();
                    logger = null;
                }
                if (logStreamWriter != null)
                {
                    // Standard output and error are restored before the log writer is disposed, so
                    // later Console writes do not go to a closed writer.
                    StreamWriter stdOut = new StreamWriter(Console.OpenStandardOutput());
                    stdOut.AutoFlush = true;
                    Console.SetOut(stdOut);
                    StreamWriter stdErr = new StreamWriter(Console.OpenStandardError());
                    stdErr.AutoFlush = true;
                    Console.SetError(stdErr);
                    logStreamWriter.Dispose();
                }
            }
        }

        /// <summary>
        /// Runs for exceptions that no code catches, including those on other threads, while Main
        /// is subscribed. It writes to the logger when one exists and to the console otherwise, and
        /// sets exit code 2.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject is typed as object and need not be an Exception, so the message is
            // written without details in that case.
            Exception ex = e.ExceptionObject as Exception;

            if (logger == null)
            {
                if (ex != null)
                {
                    Console.WriteLine(Resource.LogUnhandledExceptionFormat + ex);
                }
                else
                {
                    Console.WriteLine(Resource.LogUnhandledExceptionFormat);
                }
            }
            else
            {
                if (ex != null)
                {
                    logger.Error(ex, Resource.LogUnhandledExceptionFormat + ex.Message);
                }
                else
                {
                    logger.Error(Resource.LogUnhandledExceptionFormat);
                }
            }

            Environment.ExitCode = ConversionFailed;
        }

        static void PrintUsage()
        {
            Console.WriteLine(Resource.UsageStart);
            Console.WriteLine(Resource.UsageConvertInfo);
            Console.WriteLine(Resource.UsageConvertUsage);
            Console.WriteLine(Resource.UsageConvertLogic);
            Console.WriteLine(Resource.UsageInfoUsage);
            Console.WriteLine(Resource.UsageSaveAs);
            Console.WriteLine(Resource.UsageExportShapes);
            Console.WriteLine(Resource.UsageDiff);
            Console.WriteLine();
        }

        /// <summary>
        /// Runs the named-pipe conversion session for inputPath. Before the session starts it sets
        /// up the logger, writes the environment report, and registers the Ctrl+C handler.
        /// </summary>
        static void DoConvert(string inputPath, string outputDir, string logDir, int loglevel)
        {
            // The log name keeps the input path from its last underscore onward. For "job_17" and
            // process 4200 this becomes String_Document + "_17" + String_Dash + "4200"; with no
            // underscore the whole path is kept.
            string logName = inputPath;
            int pos = logName.LastIndexOf('_');
            if (pos >= 0)
            {
                logName = Resource.String_Document + logName.Substring(pos);
            }
            logName += Resource.String_Dash + GetProcessId();

            // A log file is written only when a log directory was supplied; otherwise the logger
            // is created with a null path.
            logger = Logger.Create(logName, logDir == null ? null : Path.Combine(logDir, logName + ".log"), 0, false);
            // Only positive values are cast to LogLevel; 0, or a value that failed to parse, keeps
            // the level given by Logger.Create.
            if (loglevel > 0) logger.Level = (LogLevel)loglevel;

            LogNETConfigurationInfo();
            logger.Print(Resource.DocumentInfo, inputPath);

            Console.CancelKeyPress += new ConsoleCancelEventHandler(myHandler);

            try
            {
                try
                {
                    // The handler must be initialised before it is given to the pipe server. Both
                    // using blocks dispose the server first and the handler second, on both
                    // success and exception.
                    using (global::A.RequestHandler converterCount = new global::A.RequestHandler(outputDir, logger))
                    {
                        logger.Info(Resource.InitializeExporter);
                        Stopwatch stopwatch = Stopwatch.StartNew();
                        converterCount.Initialize();
                        // Reports how long Initialize took, measured by the stopwatch started just
                        // before it, together with the handler's ConverterCount.
                        logger.Info(Resource.InitializeExporterCompleted, converterCount.ConverterCount, stopwatch.ElapsedMilliseconds);

                        using (callLoadDocument = new global::A.NamedPipeRequestServer(converterCount))
                        {
                            logger.Info(Resource.CallLoadDocument);
                            // Blocks until the server finishes with inputPath or until myHandler
                            // closes the connection on Ctrl+C.
                            callLoadDocument.Run(inputPath);
                            logger.Info(Resource.CallLoadDocumentFinished);
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, Resource.UnhandledExceptionFormat, ex.Message);
                    // Rethrown after logging so Main's catch still turns the failure into
                    // ConversionFailed; the outer finally logs completion in both cases.
                    throw;
                }
            }
            finally
            {
                logger.Print(Resource.ApplicationCompleted);
            }
        }

        /// <summary>
        /// Opens the document once and returns its page count. sheetsCount is 0 when the converter
        /// reports no sheet list. The password is cleared when the document is not protected, so
        /// the caller can tell a protected file from one that was given an unneeded password.
        /// </summary>
        static int CountPages(string inputPath, ref string password, out int sheetsCount)
        {
            logger = Logger.Create(Resource.String_Document, null, 0, true);

            LogNETConfigurationInfo();

            int count;

            using (IOfficeConverter converter = OfficeConverterFactory.CreateConverter(inputPath, logger))
            {
                converter.OpenDocument(inputPath, password, LoadRenderOptions());

                count = converter.GetPageCount();

                if (!converter.DocumentHasPassword)
                {
                    password = string.Empty;
                }

                SheetsInfo sheetsInfo = converter.GetSheetsInfo();
                // A null Sheets collection is counted as 0 sheets rather than causing an error.
                sheetsCount = sheetsInfo.Sheets != null ? sheetsInfo.Sheets.Count : 0;

                converter.CloseDocument();
            }

            return count;
        }

        /// <summary>
        /// Renders pages to images next to the input file and returns the last path written. A
        /// nonzero pageNumber renders that one page; 0 renders pages 1 to GetPageCount() in order.
        /// </summary>
        static string CopyAndConvert(string inputPath, int pageNumber, ref string password)
        {
            logger = Logger.Create(Resource.String_Document, null, 0, true);

            LogNETConfigurationInfo();

            // The path pattern is input path + String_Temp + page number + jpg; for page 3 of
            // "a.xlsx" that is "a.xlsx" + String_Temp + "3" + jpg.
            string resultPath = inputPath + Resource.String_Temp + pageNumber + Resource.jpg;

            IOfficeConverter converter = OfficeConverterFactory.CreateConverter(inputPath, logger);

            try
            {
                converter.OpenDocument(inputPath, password, LoadRenderOptions());

                if (pageNumber != 0)
                {
                    converter.ConvertDocument(resultPath, pageNumber, new ConvertOptions());
                }
                else
                {
                    // With a page count of 0 the loop never runs, and the returned path is the one
                    // built above with number 0, although no image was written to it.
                    int sheetsCount = converter.GetPageCount();

                    for (int i = 1; i <= sheetsCount; i++)
                    {
                        resultPath = inputPath + Resource.String_Temp + i + Resource.jpg;
                        converter.ConvertDocument(resultPath, i, new ConvertOptions());
                    }
                }

                if (!converter.DocumentHasPassword)
                {
                    password = string.Empty;
                }

                converter.CloseDocument();
            }
            finally
            {
                // The converter is created before the try, so it is disposed even when opening or
                // rendering throws.
                if (converter != null)
                {
                    converter.Dispose();
                }
            }

            return resultPath;
        }

        /// <summary>
        /// Compares two documents using the converter chosen for oldPath, writes the result to
        /// resultPath, and returns the page count the converter reports after the comparison. No
        /// document is opened here first, and no password is passed for either file.
        /// </summary>
        static int Compare(string oldPath, string newPath, string resultPath)
        {
            logger = Logger.Create(Resource.String_Document, null, 0, true);

            LogNETConfigurationInfo();

            using (IOfficeConverter converter = OfficeConverterFactory.CreateConverter(oldPath, logger))
            {
                CompareResult compareResult = converter.CompareDocuments(oldPath, null, newPath, null, resultPath);

                int resultPagesCount = converter.GetPageCount();
                converter.CloseDocument();

                return resultPagesCount;
            }
        }

        /// <summary>
        /// Opens the document, serialises every revision (range 0 to int.MaxValue) with
        /// DataContractJsonSerializer, and writes the JSON to the log. The result is not returned.
        /// </summary>
        static void Info(string oldPath, string password)
        {
            logger = Logger.Create(Resource.String_Document, null, 0, true);

            LogNETConfigurationInfo();

            using (IOfficeConverter converter1 = OfficeConverterFactory.CreateConverter(oldPath, logger))
            {
                converter1.OpenDocument(oldPath, password, LoadRenderOptions());

                DocumentRevisions revisions = converter1.GetDocumentRevisions(0, int.MaxValue);

                string json;
                // The serializer writes UTF-8 bytes into the memory stream; they are decoded back
                // into a string only for logging.
                using (var ms = new MemoryStream())
                {
                    var serializer = new DataContractJsonSerializer(typeof(DocumentRevisions));
                    serializer.WriteObject(ms, revisions);
                    var jsonBytes = ms.ToArray();
                    json = Encoding.UTF8.GetString(jsonBytes);
                }

                logger.Info(Resource.RevisionsInfoFormat, json);

                converter1.CloseDocument();
            }
        }

        /// <summary>
        /// Opens the document without a password and saves a copy in the format named by the
        /// destination's extension.
        /// </summary>
        static void SaveAs(string oldPath, string destinationPath)
        {
            logger = Logger.Create(Resource.String_Document, null, 0, true);

            LogNETConfigurationInfo();

            using (IOfficeConverter converter1 = OfficeConverterFactory.CreateConverter(oldPath, logger))
            {
                converter1.OpenDocument(oldPath, null, LoadRenderOptions());

                // The format is the extension without its dot: "out.pdf" gives "pdf", and a
                // destination with no extension gives an empty string.
                converter1.SaveAsDocument(destinationPath, Path.GetExtension(destinationPath).TrimStart(new char[] { '.' }));

                converter1.CloseDocument();
            }
        }

        /// <summary>
        /// Exports shapes into outputDir, skipping the excluded types and names, then writes a JSON
        /// summary file into the same folder. The converter is disposed even if export fails.
        /// </summary>
        static void ExportShapes(string inputPath, string outputDir, string excludeShapeTypes, string excludeShapeNames)
        {
            logger = Logger.Create(Resource.String_Document, null, 0, true);

            LogNETConfigurationInfo();

            IOfficeConverter converter = OfficeConverterFactory.CreateConverter(inputPath, logger);
            try
            {
                converter.OpenDocument(inputPath, null, LoadRenderOptions());

                WorkbookShapes shapes = converter.ExportShapes(outputDir, excludeShapeTypes, excludeShapeNames);
                ExportShapesResponse resp = new ExportShapesResponse(shapes);

                string path = Path.Combine(outputDir, Resource.ResultJson);

                // Overwrites any existing summary file; the folder itself must already exist,
                // because File.WriteAllText does not create directories.
                File.WriteAllText(path, new RootResponse(resp).Serialize());

                converter.CloseDocument();
            }
            finally
            {
                if (converter != null)
                {
                    converter.Dispose();
                }
            }
        }

        /// <summary>
        /// Reads render settings from a file whose path is resolved against the current directory.
        /// Any failure, such as a missing file, a read error or bad content, gives default
        /// RenderOptions instead of an exception.
        /// </summary>
        static RenderOptions LoadRenderOptions()
        {
            try
            {
                using (var fileStream = new FileStream(Resource.renderopt_bin, FileMode.Open, FileAccess.Read))
                {
                    return RenderOptions.Deserialize(fileStream);
                }
            }
            catch
            {
                return new RenderOptions();
            }
        }

        /// <summary>
        /// Creates a Word converter only long enough to log its process id and then disposes it; no
        /// document is opened.
        /// </summary>
        static void Windows7hangfix(string logDir, int loglevel)
        {
            var requestId = "hang-fix-" + GetProcessId();

            // As in DoConvert, a log file is written only when a log directory is given, and only
            // a positive level overrides the default.
            logger = Logger.Create(requestId, logDir == null ? null : Path.Combine(logDir, requestId + ".log"), 0, false);
            if (loglevel > 0) logger.Level = (LogLevel)loglevel;

            LogNETConfigurationInfo();

            logger.Info(Resource.StartHangFixOperation);

            using (var converter = OfficeConverterFactory.CreateConverter(OfficeFileFormat.Word, logger))
            {
                logger.Info(Resource.HangFixConverterPidFormat, converter.ProcessId);
            }

            logger.Info(Resource.HangFixCompleted);
        }

        /// <summary>
        /// Disposes the Process object after reading its Id, so repeated calls do not keep handles
        /// open.
        /// </summary>
        static int GetProcessId()
        {
            using (var p = Process.GetCurrentProcess())
            {
                return p.Id;
            }
        }

        /// <summary>
        /// Builds a multi-line environment report, writes it to both the logger and the console,
        /// then makes sure the application data folders exist. The static logger must already be
        /// set, since every branch writes through it.
        /// </summary>
        static void LogNETConfigurationInfo()
        {
            var builder = new StringBuilder();
            builder.AppendLine();
            builder.Append(Resource.VersionInfo);
            {
                builder.AppendLine(GetInformationalVersion() ?? Resource.String_Unknown);
            }

            // The outer try/finally makes sure whatever was gathered gets printed even if the
            // inner block stops partway and logs an error.
            try
            {
                try
                {
                    var computerInfo = new ComputerInfo();
                    builder.Append(Resource.OSInfoFormat)
                        .Append(computerInfo.OSFullName)
                        .Append(' ')
                        .Append(computerInfo.OSVersion)
                        .AppendLine(Environment.Is64BitOperatingSystem ? Resource.Is64bit : Resource.Is32bit);
                    builder.Append(Resource.DotNetInfoFormat).AppendLine(Environment.Version.ToString());
                    builder.Append(Resource.ProcessorLogInfoFormat).AppendLine(Environment.ProcessorCount.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    builder.Append(Resource.RAMLogInfoFormat);
                    // Converts bytes to gigabytes by dividing by 1024³: 17179869184 bytes /
                    // 1073741824 = 16.
                    builder.AppendLine((computerInfo.TotalPhysicalMemory / (1024.0 * 1024 * 1024)).ToString(Resource.FloatFormat2) + Resource.GigabyteUnit);
                    builder.Append(Resource.RAMAvailableLogInfoFormat);
                    builder.AppendLine((computerInfo.AvailablePhysicalMemory / (1024.0 * 1024 * 1024)).ToString(Resource.FloatFormat2) + Resource.GigabyteUnit);
                    // Drive errors are caught here so the rest of the report is still gathered.
                    try
                    {
                        foreach (var drive in DriveInfo.GetDrives())
                        {
                            // Drives that are not ready, such as an empty card reader, are
                            // skipped, because reading their free space would throw.
                            if (drive.IsReady)
                            {
                                builder.AppendFormat(Resource.DriveInfoLogFormat, drive.Name);
                                builder.AppendLine((drive.AvailableFreeSpace / (1024.0 * 1024 * 1024)).ToString(Resource.FloatFormat2) + Resource.GigabyteUnit);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, Resource.DriveErrorFormat, ex.Message);
                    }

                    builder.Append(Resource.UICultureLogInfo).AppendLine(System.Globalization.CultureInfo.CurrentCulture.EnglishName);
                    var offset = DateTimeOffset.Now.Offset;
                    // A plus sign is added only for positive offsets, because TimeSpan.ToString
                    // already puts a minus sign on negative ones; an offset of 02:00:00 prints as
                    // "+02:00:00" and zero prints as "00:00:00".
                    builder.Append(Resource.TimeZoneInfoFormat).AppendLine(Resource.FormatUTP + (offset > TimeSpan.Zero ? Resource.String_Plus : string.Empty) + offset);
                    // Uses Append, not AppendLine, so the date pattern and the time pattern that
                    // follows share one line.
                    builder.Append(Resource.DateFormatInfoFormat).Append(System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern);
                    builder.Append(Resource.TimeFormatInfoFormat).AppendLine(System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern);
                    builder.Append(Resource.UserNameInfoFormat).AppendLine(Environment.UserName);
                    // Identity and role lookup failures are ignored, so only this section of the
                    // report is left out.
                    try
                    {
                        using (var identity = WindowsIdentity.GetCurrent())
                        {
                            builder.Append(Resource.UserSIDInfoFormat);
                            builder.Append(identity.Name)
                               .Append(Resource.Char_OpeningSquareBracket)
                               .Append(identity.User.Value)
                               .AppendLine(Resource.Char_ClosingSquareBracket);
                            var principal = new WindowsPrincipal(identity);
                            bool isAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);
                            builder.AppendLine(Resource.UserRoleInfoFormat + isAdmin);
                        }
                    }
                    catch
                    { }
                    builder.Append(Resource.InteractiveInfoFormat);
                    builder.AppendLine(Environment.UserInteractive.ToString());

                    int memorySize = GetMemorySize();
                    // A negative size means the paging-file value could not be read, so the report
                    // shows String_Unknown instead.
                    builder.AppendLine(Resource.VirtualMemoryInfoFormat + (memorySize >= 0 ? memorySize + Resource.MemoryInfoMBSuffix : Resource.String_Unknown));

                    builder.Append(Resource.OfficeReleaseInfoFormat);
                    // Also sets Common.Is2016OrLower as a side effect, from the same registry read
                    // whose text goes into the report.
                    Common.Is2016OrLower = GetOfficeReleaseInfo(builder);
                    builder.AppendLine(Resource.RegistryInfoFormat);

                    // Called for the all-users path first and then the per-user path; FontKeys
                    // changes how these two calls behave on a 32-bit OS.
                    FillRegistriesList(builder, true);
                    FillRegistriesList(builder, false);

                    builder.AppendLine(Resource.PrintersInfoFormat);
                    foreach (string printerName in PrinterSettings.InstalledPrinters)
                    {
                        builder.AppendLine(' ' + printerName);
                    }
                    // A new PrinterSettings starts out pointing at the default printer, which is
                    // the only reason it is created here.
                    var defaultPrinterName = new PrinterSettings();
                    builder.AppendLine(Resource.DefaultPrinterInfo + defaultPrinterName.PrinterName);

                    builder.Append(Resource.TempPathInfoFormat);
                    builder.AppendLine(Common.TempFilePath);
                }
                catch (Exception ex)
                {
                    logger.Error(ex, Resource.Log_ErrorWhileGettingHostEnviromentInfoFormat, ex.Message);
                }
            }
            finally
            {
                var logMessage = builder.ToString();
                logger.Print(logMessage);
                Console.WriteLine(logMessage);
            }

            var applicationDataPath = Resource.FoldeApplicationDataPath;
            EnsureDirectoryExists(applicationDataPath);
            // The common application data folder is checked only on a 64-bit OS; a failure in
            // either check is logged as a warning and not thrown.
            if (Environment.Is64BitOperatingSystem)
            {
                var commonApplicationDataPath = Resource.FolderCommonApplicationDataPath;
                EnsureDirectoryExists(commonApplicationDataPath);
            }
        }

        /// <summary>
        /// Writes each key name returned by FontKeys with its values indented beneath it, in the
        /// form " name" + String_Colon + value.
        /// </summary>
        static void FillRegistriesList(StringBuilder builder, bool allUsers)
        {
            foreach (var regItem in FontKeys(allUsers))
            {
                builder.AppendLine(Resource.Char_Space + regItem.Key);
                foreach (var value in regItem.Value)
                {
                    builder.AppendLine(' ' + value.Key + Resource.String_Colon + value.Value);
                }
            }
        }

        /// <summary>
        /// Writes the Office package's display name and product code to the report. It returns true
        /// when the registry key is missing, when the display name is empty, or when the name
        /// contains the version search string, and false otherwise.
        /// </summary>
        static bool GetOfficeReleaseInfo(StringBuilder builder)
        {
            using (var packageKey = Registry.LocalMachine.OpenSubKey(Resource.RegKeyPathOfficePackages))
            {
                if (packageKey == null)
                {
                    builder.AppendLine(Resource.WarnOfficePackagesNotFound);
                    return true;
                }

                var productCode = packageKey.GetValue(Resource.PackageCodeRegKeyName) as string;
                var displayName = packageKey.GetValue(Resource.DisplayNameRegKeyName) as string;

                builder.AppendLine(displayName + ' ' + productCode);

                return string.IsNullOrEmpty(displayName) || displayName.Contains(Resource.Version2016SearchString);
            }
        }

        /// <summary>
        /// A lazy iterator: the registry keys opened here stay open while the caller enumerates,
        /// and they are disposed when enumeration ends. On a 32-bit OS the all-users call yields
        /// nothing and the per-user call reads the all-users path instead, so that path is read
        /// once. On a 64-bit OS each call reads its own path.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, IDictionary<string, object>>> FontKeys(bool allUsers)
        {
            if (!Environment.Is64BitOperatingSystem)
            {
                if (allUsers)
                {
                    yield break;
                }
                allUsers = true;
            }
            var regPath = allUsers ? Resource.RegKeyPathAllUsers : Resource.RegKeyPath;
            // Both paths are opened under HKEY_CURRENT_USER, and a missing base key gives an empty
            // sequence.
            using (RegistryKey baseKey = Registry.CurrentUser.OpenSubKey(regPath))
            {
                if (baseKey == null)
                {
                    yield break;
                }

                string[] keysToScan = new[] { "Document Themes", "Graphics Filters", "Graphics Filters", "Proofing Tools", "Templates" };
                foreach (var key in keysToScan)
                {
                    string name = key;
                    // The label written to the report depends on allUsers, but the subkey actually
                    // opened is just the bare name.
                    string fullKeyName = name + @"\" + (allUsers ? "Recent Pathes" : "Microsoft Recent Pathes") + @"\";

                    using (RegistryKey rk = baseKey.OpenSubKey(name))
                    {
                        // Subkeys missing from the registry are skipped, so the report lists only
                        // those that exist.
                        if (rk == null)
                        {
                            continue;
                        }

                        // Holds at most one entry (the header path), so SortedList.Add cannot hit
                        // a duplicate key here.
                        var keyValues =
                            new SortedList<string, object>();

                        using (var spathKey = rk.OpenSubKey(""))
                        {
                            if (spathKey != null)
                            {
                                // GetValue returns null when the value is absent, so the entry may
                                // be added with a null value.
                                var path = spathKey.GetValue(Resource.RegKeyHeaderPathValue);
                                keyValues.Add(Resource.HeaderPathPropertyName, path);
                            }
                        }
                        yield return
                            new KeyValuePair<string, IDictionary<string, object>>(fullKeyName,
                                                                                  keyValues);
                    }
                }
            }
        }

        /// <summary>
        /// Returns an integer from the system PagingFiles registry value, or -1 when it is missing,
        /// unparsable or unreadable. Errors are swallowed so that the environment report can still
        /// be produced.
        /// </summary>
        private static int GetMemorySize()
        {
            const string keyString = @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management";
            const string valueName = "PagingFiles";

            int result = -1;

            try
            {
                string ret = Registry.GetValue(keyString, valueName, null) as string;

                if (!string.IsNullOrEmpty(ret))
                {
                    // Splits the value on spaces and keeps the last matching piece that parses. A
                    // matching piece "k=1,2,512" splits on '=' and ',' into four parts, and the
                    // fourth, 512, becomes the result.
                    string[] split = ret.Split(' ');
                    foreach (var portion in split)
                    {
                        int indexOf = portion.IndexOf(Resource.MemoryInfoInitialSearch, StringComparison.OrdinalIgnoreCase);
                        if (indexOf >= 0)
                        {
                            var sizePart = portion.Split(new[] { '=', ',' });

                            if (sizePart.Length >= 4)
                            {
                                // A failed TryParse sets result to 0, so it is reset to -1 to keep
                                // "unknown" distinct from a real size.
                                if (!int.TryParse(sizePart[3], out result))
                                {
                                    result = -1;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // ignored
            }

            return result;
        }

        /// <summary>
        /// Logs whether the folder existed or was created. A creation failure is logged as a
        /// warning and not rethrown, so a missing folder never stops the action.
        /// </summary>
        private static void EnsureDirectoryExists(string directoryPath)
        {
            if (Directory.Exists(directoryPath))
            {
                logger.Info(Resource.DirectlyExists, directoryPath);
            }
            else
            {
                try
                {
                    Directory.CreateDirectory(directoryPath);
                    logger.Info(Resource.DirectoryCreated, directoryPath);
                }
                catch (Exception ex)
                {
                    logger.Warn(Resource.DirectoryNotExistsFormat, directoryPath, ex);
                }
            }
        }

        /// <summary>
        /// Returns the version from the first AssemblyFileVersionAttribute on this assembly, or
        /// null when none is present; the caller then prints String_Unknown.
        /// </summary>
        static string GetInformationalVersion()
        {
            var attributes = System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttributes(true);
            foreach (Attribute attribute in attributes)
            {
                var aiv = attribute as AssemblyFileVersionAttribute;
                if (aiv != null)
                {
                    return aiv.Version;
                }
            }
            return null;
        }

        /// <summary>
        /// Handles Ctrl+C and Ctrl+Break. Before the pipe server exists it returns without setting
        /// Cancel, so the process ends as normal. Once the server exists it closes the connection
        /// and sets Cancel so the process keeps running and DoConvert can unwind through its
        /// finally blocks.
        /// </summary>
        static void myHandler(Object sender, ConsoleCancelEventArgs args)
        {
            logger.Info(Resource.CanceledByUser);

            if (callLoadDocument == null)
            {
                return;
            }
            try
            {
                logger.Debug(Resource.CancelOperation);

                // If closing throws, Cancel stays false and the default termination still happens
                // after the error is logged.
                callLoadDocument.CloseConnection();
                logger.Debug(Resource.CancelOperationFinished);
                args.Cancel = true;
            }
            catch (Exception ex)
            {
                logger.Error(ex, Resource.ImpossibleCancelOperationFormat, ex.Message);
            }
        }
    }
}
