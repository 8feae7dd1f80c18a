// Stands in for Office (Word, Excel, PowerPoint), a host program that cannot run here. Compiled into
// MsOfficeConverter only where Office cannot run (not Windows) and registered on Unix through the seams the code
// has: WordFactory/ExcelFactory/PowerPointFactory.AlternativeCreator. Each application starts a host process whose
// executable is named WINWORD, EXCEL or POWERPNT (a copy of the system's sleep) and ends it on Quit; the answers
// are computed from the document with DocumentFormat.OpenXml and the PDFs are written with PdfPig's builder.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.CompilerServices;
using MsOfficeConverter.Factories;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace OfficeStandIn
{
    internal static class StandInOffice
    {
        [ModuleInitializer]
        internal static void Register()
        {
            if (Environment.OSVersion.Platform != PlatformID.Unix)
            {
                return;
            }
            WordFactory.AlternativeCreator = () => new WordApplication();
            ExcelFactory.AlternativeCreator = () => new ExcelApplication();
            PowerPointFactory.AlternativeCreator = () => new PowerPointApplication();
        }

        /// <summary>Starts a process whose executable is named as the Office program's.</summary>
        internal static Process StartHost(string name)
        {
            string folder = Path.Combine(Path.GetTempPath(), "office-standin");
            string path = Path.Combine(folder, name);
            if (!File.Exists(path))
            {
                Directory.CreateDirectory(folder);
                File.Copy("/bin/sleep", path + ".tmp", true);
                File.Move(path + ".tmp", path);
            }
            return Process.Start(new ProcessStartInfo(path, "infinity") { UseShellExecute = false });
        }

        internal static void EndHost(Process host)
        {
            if (host == null)
            {
                return;
            }
            try
            {
                if (!host.HasExited)
                {
                    host.Kill();
                    host.WaitForExit(5000);
                }
            }
            finally
            {
                host.Dispose();
            }
        }

        /// <summary>Writes a blank image of the given size in points.</summary>
        internal static void WriteBlankImage(string path, double width, double height)
        {
            using (var bitmap = new Bitmap(Math.Max(1, (int)Math.Round(width)), Math.Max(1, (int)Math.Round(height))))
            {
                using (Graphics graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(Color.White);
                }
                bitmap.Save(path, ImageFormat.Png);
            }
        }
    }
}

namespace A
{
    // Mono lists the threads of a process as null entries (Process.Threads); a stand-in Office host has no
    // windows, so WindowWatcher's Process and ProcessThread are these, listing no thread, in the stand-in build.
    internal class Process
    {
        private readonly System.Diagnostics.Process process;

        private Process(System.Diagnostics.Process process)
        {
            this.process = process;
        }

        public int Id
        {
            get { return process.Id; }
        }

        public ProcessThread[] Threads
        {
            get { return new ProcessThread[0]; }
        }

        public static Process GetProcessById(int processId)
        {
            return new Process(System.Diagnostics.Process.GetProcessById(processId));
        }

        public static Process[] GetProcessesByName(string processName)
        {
            return Array.ConvertAll(System.Diagnostics.Process.GetProcessesByName(processName), p => new Process(p));
        }
    }

    internal class ProcessThread
    {
        public int Id { get; private set; }
    }
}
