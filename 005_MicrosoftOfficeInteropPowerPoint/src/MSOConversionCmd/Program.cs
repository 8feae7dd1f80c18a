/*
 * Command-line entry point: reads the source and target paths plus optional timeout, retry and
 * page arguments, runs one conversion and prints the elapsed milliseconds.
 */
using System;
using System.Diagnostics;

namespace MSOConversionCmd
{
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: MSOConversionCmd.exe <SourceFile> <TargetFile> [MaxTimeOutSeconds] [MaxRetries] [PageNumber]");
                return;
            }

            int maxTimeOutSeconds = 300;
            int maxRetries = 2;
            int pageNumber = -1;
            // Timeout and retries are clamped to at least 1, so '0' or '-5' becomes 1. int.Parse
            // throws on non-numeric text, and these parses run before the try block.
            if (args.Length > 2)
            {
                maxTimeOutSeconds = Math.Max(1, int.Parse(args[2]));
            }
            if (args.Length > 3)
            {
                maxRetries = Math.Max(1, int.Parse(args[3]));
            }
            // pageNumber is passed on unchecked; -1, the default, converts the whole document.
            if (args.Length > 4)
            {
                pageNumber = int.Parse(args[4]);
            }

            Stopwatch executionStopWatch = new Stopwatch();
            executionStopWatch.Start();
            MSOConverter msoConverter = new MSOConverter(maxTimeOutSeconds, maxRetries, pageNumber);
            try
            {
                msoConverter.Convert(args[0], args[1]);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Conversion failed. {0}", ex.Message);
            }

            executionStopWatch.Stop();
            Console.WriteLine("{0} ms", executionStopWatch.ElapsedMilliseconds);
        }
    }
}
