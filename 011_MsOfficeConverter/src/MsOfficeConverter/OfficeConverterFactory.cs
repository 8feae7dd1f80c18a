namespace MsOfficeConverter {
    using MsOfficeConverter.Logging;

    using System;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// Represents the factory for the various supported converters.
    /// </summary>
    public static class OfficeConverterFactory {
        internal delegate IOfficeConverter ConverterCreator(OfficeFileFormat format, Logger log);

        /// <summary>
        /// Built-in extension lists, in lower case without a leading dot. The static constructor
        /// replaces any list for which A.A.Extensions returns a non-null array.
        /// </summary>
        private static readonly string[] WordExtensions = new string[] { global::A.MD.B(20377), global::A.MD.B(20384), global::A.MD.B(20391), global::A.MD.B(20398), global::A.MD.B(20407), global::A.MD.B(20416), global::A.MD.B(20425), global::A.MD.B(20434), global::A.MD.B(20441), global::A.MD.B(20448) };
        private static readonly string[] ExcelExtensions = new string[] { global::A.MD.B(20455), global::A.MD.B(20462), global::A.MD.B(20469), global::A.MD.B(9832), global::A.MD.B(20476), global::A.MD.B(20485), global::A.MD.B(20494), global::A.MD.B(20503), global::A.MD.B(20512), global::A.MD.B(20519), global::A.MD.B(20528), global::A.MD.B(20535), global::A.MD.B(20542), global::A.MD.B(20549), global::A.MD.B(20556), global::A.MD.B(20563), global::A.MD.B(20570), global::A.MD.B(20577), global::A.MD.B(20588), global::A.MD.B(20599), global::A.MD.B(20606), global::A.MD.B(20613), global::A.MD.B(20620), global::A.MD.B(20627), global::A.MD.B(20634), global::A.MD.B(20641), global::A.MD.B(20650), global::A.MD.B(20657), global::A.MD.B(20664), global::A.MD.B(20671), global::A.MD.B(20678), global::A.MD.B(20685), global::A.MD.B(20692) };
        private static readonly string[] PowerPointExtensions = new string[] { global::A.MD.B(20699), global::A.MD.B(20706), global::A.MD.B(20713), global::A.MD.B(20722), global::A.MD.B(20731), global::A.MD.B(20740), global::A.MD.B(20749), global::A.MD.B(20758), global::A.MD.B(20765), global::A.MD.B(20774), global::A.MD.B(20783), global::A.MD.B(20792) };
        private static OfficeConverterFactory.ConverterCreator alternativeConverterCreator;

        /// <summary>
        /// Runs after the field initializers, so a null from A.A.Extensions keeps the built-in list
        /// for that format.
        /// </summary>
        static OfficeConverterFactory() {
            string[] extensions;
            extensions = global::A.A.Extensions(OfficeFileFormat.Word);
            if (extensions != null) {
                WordExtensions = extensions;
            }

            extensions = global::A.A.Extensions(OfficeFileFormat.Excel);
            if (extensions != null) {
                ExcelExtensions = extensions;
            }

            extensions = global::A.A.Extensions(OfficeFileFormat.PowerPoint);
            if (extensions != null) {
                PowerPointExtensions = extensions;
            }
        }

        /// <summary>
        /// When set, this creator is used for every format instead of CreateDefaultConverter;
        /// setting it back to null restores the default.
        /// </summary>
        internal static OfficeConverterFactory.ConverterCreator AlternativeConverterCreator {
            get { return alternativeConverterCreator; }

            set { alternativeConverterCreator = value; }
        }

        /// <summary>
        /// Returns a list of supported file extensions for the specified document format.
        /// </summary>
        /// <param name="format">The file format to get the list of supported extensions for.</param>
        /// <returns>An array of supported lower case file extensions without a leading dot.</returns>
        public static string[] GetSupportedExtensions(OfficeFileFormat format) {
            // Returns the stored array itself, not a copy, so changing its items changes what
            // DetectFileFormat recognizes.
            switch (format) {
                case OfficeFileFormat.Word:
                    return WordExtensions;
                case OfficeFileFormat.Excel:
                    return ExcelExtensions;
                case OfficeFileFormat.PowerPoint:
                    return PowerPointExtensions;
                default:
                    throw new System.NotSupportedException(global::A.MD.B(20139));
            }
        }

        /// <summary>
        /// Detects the file format of the specified file by examining the filename extension.
        /// </summary>
        /// <param name="filename">The filename of the file to detect the file format for.</param>
        /// <returns>The supported document format of the specified file or Unknown.</returns>
        public static OfficeFileFormat DetectFileFormat(string filename) {
            if (string.IsNullOrEmpty(filename)) {
                throw new System.ArgumentException(global::A.MD.B(20188), global::A.MD.B(1125));
            }

            // Lists are matched ordinally after lower-casing, so their entries must be lower case
            // and have no dot. For example, "Report.DOCX" is looked up as "docx".
            string ext = Path.GetExtension(filename).TrimStart('.').ToLowerInvariant();
            // Word is checked first, then Excel, then PowerPoint. An extension listed for more
            // than one format resolves to the first match.
            if (WordExtensions.Contains(ext)) {
                return OfficeFileFormat.Word;
            }

            if (ExcelExtensions.Contains(ext)) {
                return OfficeFileFormat.Excel;
            }

            if (PowerPointExtensions.Contains(ext)) {
                return OfficeFileFormat.PowerPoint;
            }

            return OfficeFileFormat.Unknown;
        }

        /// <summary>
        /// Creates a converter instance based on the document format.
        /// </summary>
        /// <param name="format">The file format of the input document.</param>
        /// <param name="log">The logger.</param>
        /// <returns>A new instance of a IOfficeConverter interface.</returns>
        public static IOfficeConverter CreateConverter(OfficeFileFormat format, Logger log) {
            if (log == null) {
                throw new System.ArgumentNullException(global::A.MD.B(6689));
            }

            // An alternative creator, when set, fully replaces the default switch, including how
            // Unknown is handled.
            OfficeConverterFactory.ConverterCreator creator = AlternativeConverterCreator ?? new OfficeConverterFactory.ConverterCreator(CreateDefaultConverter);
            IOfficeConverter converter = creator.Invoke(format, log);
            // Called here so callers always receive an initialized converter, whichever creator
            // made it.
            converter.InitializeConverter();
            return converter;
        }

        /// <summary>
        /// Creates a converter instance based on the detected document format of the input file.
        /// </summary>
        /// <param name="filename">The filename of the input document.</param>
        /// <param name="log">The logger.</param>
        /// <returns>A new instance of a IOfficeConverter interface.</returns>
        public static IOfficeConverter CreateConverter(string filename, Logger log) {
            log.Debug(global::A.MD.B(20223), filename);
            // A null or empty filename throws ArgumentException here, after the debug line was
            // already written. An unrecognized extension gives Unknown, which the default creator
            // rejects with NotSupportedException.
            OfficeFileFormat format = DetectFileFormat(filename);
            log.Info(global::A.MD.B(20294), filename, format);
            return CreateConverter(format, log);
        }

        /// <summary>
        /// Unknown and any other unlisted format throw NotSupportedException.
        /// </summary>
        private static IOfficeConverter CreateDefaultConverter(OfficeFileFormat format, Logger log) {
            switch (format) {
                case OfficeFileFormat.Word:
                    return new global::A.WordConverter(log);
                case OfficeFileFormat.Excel:
                    return new global::MsOfficeConverter.Converters.ExcelConverter(log);
                case OfficeFileFormat.PowerPoint:
                    return new global::A.PowerPointConverter(log);
                default:
                    throw new System.NotSupportedException(global::A.MD.B(20139));
            }
        }
    }
}
