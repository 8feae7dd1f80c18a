using System;
using System.Configuration;
using MsOfficeConverter;

namespace A
{
    /// <summary>
    /// The converter settings: read from the appSettings of MsOfficeConverter.exe.config; the command line sets the rest.
    /// Main (as Common), ExcelApplication (as ConverterSettings) and WordApplication (as Settings) use this one class.
    /// </summary>
    internal static class A
    {
        /// <summary>
        /// GetTempPath ends with a directory separator. The setter accepts any value, including
        /// null.
        /// </summary>
        private static string tempFilePath = System.IO.Path.GetTempPath();

        /// <summary>
        /// Every property here re-reads appSettings on each access. This class caches nothing.
        /// </summary>
        public static int RetryCount
        {
            get { return GetInt("RetryCount", 3); }
        }

        public static bool TryRepair
        {
            get { return GetBool("TryRepair", true); }
        }

        public static bool UseTempFile
        {
            get { return GetBool("UseTempFile", false); }
        }

        public static bool UseIso
        {
            get { return GetBool("UseIso", false); }
        }

        public static bool IncludeStructureTags
        {
            get { return GetBool("IncludeStructureTags", false); }
        }

        public static bool ReuseConverter
        {
            get { return GetBool("ReuseConverter", true); }
        }

        public static bool InitConverters
        {
            get { return GetBool("InitConverters", false); }
        }

        /// <summary>Window classes an Office process may open while a document loads; others are closed.</summary>
        public static string[] AllowedMsoWindowClasses
        {
            // Splits on commas only and does not trim, so "A, B" gives "A" and " B".
            get { return (Get("AllowedMsoWindowClasses") ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries); }
        }

        /// <summary>Word revisions mode name that WordApplication maps to a WdRevisionsMode.</summary>
        public static string RevisionsMode
        {
            get { return Get("RevisionsMode") ?? string.Empty; }
        }

        public static bool IsMultiUserMode { get; set; }

        public static bool Is2016OrLower { get; set; }

        public static bool DisableExcelFormula { get; set; }

        public static string TempFilePath
        {
            get { return tempFilePath; }
            set { tempFilePath = value; }
        }

        /// <summary>The extensions set for a format (setting "WordExtensions", ...), or null for the built-in list.</summary>
        public static string[] Extensions(OfficeFileFormat format)
        {
            // The value is lower-cased and split on commas, semicolons and spaces, so "Doc; DOCX"
            // gives "doc" and "docx".
            string value = Get(format + "Extensions");
            return value == null ? null : value.ToLowerInvariant().Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static string Get(string name)
        {
            string value = ConfigurationManager.AppSettings[name];
            // Missing and empty settings both become null, so callers fall back to their defaults.
            return string.IsNullOrEmpty(value) ? null : value;
        }

        private static int GetInt(string name, int defaultValue)
        {
            int value;
            // A value that is not an int, such as "3x", yields the default. "0" or a negative
            // number is returned as is.
            return int.TryParse(Get(name), out value) ? value : defaultValue;
        }

        private static bool GetBool(string name, bool defaultValue)
        {
            bool value;
            // bool.TryParse accepts only "true" or "false", in any case. "1" or "yes" yields the
            // default.
            return bool.TryParse(Get(name), out value) ? value : defaultValue;
        }
    }
}
