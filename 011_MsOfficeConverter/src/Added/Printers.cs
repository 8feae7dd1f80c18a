/*
 * Turns the printer list in the current user's Devices registry key into a name-to-port map.
 * ActivePrinterInstaller uses that map to pick a printer whose name contains a given text. It
 * tries its configured active printer first and reads the registry through IPrinter only when that
 * printer does not match. A PageSetup extension forwards header and footer checks to
 * WorkbookPreprocessor.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using MsOfficeConverter.Logging;

namespace MsOfficeConverter.A
{
    /// <summary>
    /// Reads the installed printers and their ports ("winspool,Ne01:") from the user's Devices key.
    /// </summary>
    internal class Utils : IPrinter
    {
        private const string DevicesKey = @"Software\Microsoft\Windows NT\CurrentVersion\Devices";
        private readonly Logger log;

        public Utils(Logger log)
        {
            this.log = log;
        }

        public IDictionary<string, string> ReadPrinterInfoFromRegistry()
        {
            // Printer names are compared case-insensitively, so names that differ only in case
            // share one entry.
            var printers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // A missing key leaves the dictionary empty instead of throwing.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(DevicesKey))
            {
                if (key != null)
                {
                    foreach (string name in key.GetValueNames())
                    {
                        // A value that is missing or not a string becomes empty, so the printer is
                        // still listed, with an empty port.
                        string value = key.GetValue(name) as string ?? string.Empty;
                        string[] parts = value.Split(',');
                        // Keeps only the second comma-separated field: "winspool,Ne01:" splits
                        // into two parts and gives "Ne01:". A value without a comma maps to an
                        // empty port.
                        printers[name] = parts.Length > 1 ? parts[1] : string.Empty;
                    }
                }
            }
            log.Debug("Printers found: {0}", printers.Count);
            return printers;
        }
    }
}

namespace MsOfficeConverter.IO
{
    /// <summary>
    /// Finds the installed printer whose name holds a text, in Excel's "name on port" form.
    /// </summary>
    internal class ActivePrinterInstaller
    {
        private readonly string activePrinter;
        private readonly IPrinter printers;

        public ActivePrinterInstaller(string activePrinter, IPrinter printers)
        {
            this.activePrinter = activePrinter;
            this.printers = printers;
        }

        /// <summary>
        /// text must not be null, because IndexOf throws on null. The registry is read again on
        /// each call that misses the active printer. The first matching name in enumeration order
        /// wins; for example, "PDF" matches "My PDF" on port "Ne02:" and returns "My PDF on Ne02:".
        /// If nothing matches, activePrinter is returned, even when it is null.
        /// </summary>
        public string GetPrinterNameLike(string text)
        {
            if (!string.IsNullOrEmpty(activePrinter) && activePrinter.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return activePrinter;
            }
            foreach (KeyValuePair<string, string> printer in printers.ReadPrinterInfoFromRegistry())
            {
                if (printer.Key.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return printer.Key + " on " + printer.Value;
                }
            }
            return activePrinter;
        }
    }
}

namespace MsOfficeConverter.Utils
{
    internal static class PageSetupExtensions
    {
        public static bool ContainsCode(this Microsoft.Office.Interop.Excel.PageSetup pageSetup, string code)
        {
            return MsOfficeConverter.Spreadsheets.WorkbookPreprocessor.HeaderFooterContains(pageSetup, code);
        }
    }
}
