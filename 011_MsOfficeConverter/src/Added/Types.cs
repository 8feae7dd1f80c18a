/*
 * Declares the shared vocabulary of the converters: which Office application a document belongs
 * to, the output formats and features, the options passed to a conversion, and the password flags
 * of a comparison. It also declares the contracts that each per-application converter and each
 * request handler implement.
 */
using System;
using MsOfficeConverter.Data;
using MsOfficeConverter.Logging;

namespace MsOfficeConverter
{
    /// <summary>The Office application a document belongs to (slot order of the shared PID memory).</summary>
    public enum OfficeFileFormat
    {
        /// <summary>
        /// The values are explicit, so reordering the members does not move the slots they index.
        /// </summary>
        Unknown = 0,
        Word = 1,
        Excel = 2,
        PowerPoint = 3
    }

    /// <summary>Output formats of save-as and shape export; an image format's name is its file extension.</summary>
    public enum OutputFileFormat
    {
        Undefined,
        /// <summary>
        /// Unsupported and Undefined share the value 0, so a test against either matches both. Docx
        /// is 1, Xlsx 2 and Png 3.
        /// </summary>
        Unsupported = Undefined,
        Docx,
        Xlsx,
        Png
    }

    public enum OfficeFeature
    {
        SaveAs,
        ExportShapes
    }

    public class ConvertOptions
    {
        public ConvertOptions()
        {
        }

        /// <summary>
        /// Copies only the hyperlink flag from the request; UseIso and IncludeStructureTags stay
        /// false. A null request throws NullReferenceException.
        /// </summary>
        public ConvertOptions(ConvertRequest request)
        {
            IsDisableExternalHyperlinks = request.DisableExternalHyperlinks;
        }

        public bool UseIso { get; set; }

        /// <summary>
        /// When true, PowerPointPresentation.ExportToPdf asks for document structure tags in the
        /// PDF.
        /// </summary>
        public bool IncludeStructureTags { get; set; }

        public bool IsDisableExternalHyperlinks { get; set; }
    }

    public class CompareResult
    {
        public bool OriginalDocumentHasPassword { get; set; }

        public bool RevisedDocumentHasPassword { get; set; }
    }

    public interface IRequestHandler
    {
        string Handle(string msg);
    }

    /// <summary>
    /// A converter of one Office application (see OfficeConverterBase).
    /// </summary>
    public interface IOfficeConverter : IDisposable
    {
        /// <summary>
        /// Tells which application a converter serves, using the same OfficeFileFormat values as
        /// the shared slots.
        /// </summary>
        OfficeFileFormat ConverterType { get; }
        bool IsInitialized { get; }
        bool HasOpenDocument { get; }
        bool DocumentHasPassword { get; }
        int ProcessId { get; }
        bool IsCommonProcess { get; }
        void InitializeConverter();
        void OpenDocument(string filename, RenderOptions options);
        void OpenDocument(string filename, string password, RenderOptions options);
        int GetPageCount();
        SheetsInfo GetSheetsInfo();
        void ConvertDocument(string dstFile, int pageNumber, ConvertOptions options);
        CompareResult CompareDocuments(string filenameOrig, string passwordOrig, string filenameRev, string passwordRev, string outputFilename);
        DocumentRevisions GetDocumentRevisions(int start, int count);
        void SaveAsDocument(string dstFile, string dstFormat);
        WorkbookShapes ExportShapes(string dstFolder, string dstFormat, string sheetName);
        bool CloseDocument();
    }
}
