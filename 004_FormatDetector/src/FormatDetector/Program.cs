/*
 * Command-line entry point that detects the format of the file named by the first argument and
 * writes the FileFormat name to standard output without a newline.
 */
using System;

namespace FormatDetector;

/// <summary>
/// M365 秘密度ラベルで暗号化されたファイルを検出する。
/// </summary>
internal class Program
{
    #region Constants

    /// <summary>
    /// Process exit codes are 0 after a detection, 1 when no file argument is given, and 2 when an
    /// exception escapes detection.
    /// </summary>
    private const int ExitCodeSuccess      = 0;
    private const int ExitCodeInvalidUsage = 1;
    private const int ExitCodeErrorOccurred = 2;

    #endregion Constants

    #region Methods

    private static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            PrintUsage();
            return ExitCodeInvalidUsage;
        }

        // The handler is attached only around the detection call and removed in finally; it sets
        // exit code 2 for exceptions the catch below does not handle.
        AppDomain.CurrentDomain.UnhandledException += UnhandledException;
        try
        {
            Console.Write(Detector.Detect(args[0]));
            return ExitCodeSuccess;
        }
        catch (Exception ex)
        {
            Console.WriteLine("Unexpected exception. {0}", ex.Message);
            return ExitCodeErrorOccurred;
        }
        finally
        {
            AppDomain.CurrentDomain.UnhandledException -= UnhandledException;
        }
    }

    private static void PrintUsage()
    {
        Console.WriteLine("Usage: FormatDetector.exe <SourceFile>");
        Console.WriteLine();
    }

    private static void UnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        if (e.ExceptionObject is Exception ex)
            Console.WriteLine("Unhandled exception occurs. " + ex);
        else
            Console.WriteLine("Unhandled exception occurs. ");

        Environment.ExitCode = ExitCodeErrorOccurred;
    }

    #endregion Methods
}
