/*
 * Request contract for loading a source document. Only src is required, and every other field is
 * optional. Boolean options are nullable, so an absent value (null) can be told apart from an
 * explicit false. Several modes arrive as free-form strings rather than enums, so their allowed
 * values are not checked here. The Excel page bounds are plain doubles and default to 0 when left
 * out.
 */
using System.Runtime.Serialization;

namespace MsOfficeConverter.Data
{
    [DataContract]
    public class LoadRequest
    {
        private string _src;
        private string _password;
        /// <summary>
        /// Exposed as IsExcelPagination and serialized as excelPagination, although the field name
        /// differs from both.
        /// </summary>
        private bool? _renderExcelSaveAsPages;
        /// <summary>
        /// The four min/max bounds are not checked against each other here, so a minimum larger
        /// than its maximum is accepted as given.
        /// </summary>
        private double _excelPageWidthMin;
        private double _excelPageWidthMax;
        private double _excelPageHeightMin;
        private double _excelPageHeightMax;
        private bool? _excelRenderHeadersAndFooters;
        /// <summary>
        /// This field and the other string modes (pagination dimensions, margins, Word comments and
        /// tracked changes) are null when absent from the input.
        /// </summary>
        private string _excelRenderGridlines;
        private bool? _excelRenderHiddenContent;
        private bool? _excelRenderOnlyPrintArea;
        private string _excelPaginationDimensionsMode;
        private string _excelMarginsMode;
        private bool? _excelAutoFitColumns;
        private bool? _excelAutoFitRows;
        private string _renderWordComments;
        private bool? _fitWordInlineImages;
        private Header _header;
        private string _renderTrackChanges;

        /// <summary>
        /// IsRequired makes deserialization throw when src is missing. A value that is present but
        /// empty still passes.
        /// </summary>
        [DataMember(IsRequired = true, Name = "src")]
        public string Source
        {
            get { return _src; }
            set { _src = value; }
        }

        [DataMember(Name = "password")]
        public string Password
        {
            get { return _password; }
            set { _password = value; }
        }

        /// <summary>
        /// Null when excelPagination is absent, which is distinct from an explicit false.
        /// </summary>
        [DataMember(Name = "excelPagination")]
        public bool? IsExcelPagination
        {
            get { return _renderExcelSaveAsPages; }
            set { _renderExcelSaveAsPages = value; }
        }

        /// <summary>
        /// A missing value deserializes as 0, which cannot be told apart from an explicit 0.
        /// </summary>
        [DataMember(Name = "excelPageWidthMin")]
        public double ExcelPageWidthMin
        {
            get { return _excelPageWidthMin; }
            set { _excelPageWidthMin = value; }
        }

        [DataMember(Name = "excelPageWidthMax")]
        public double ExcelPageWidthMax
        {
            get { return _excelPageWidthMax; }
            set { _excelPageWidthMax = value; }
        }

        [DataMember(Name = "excelPageHeightMin")]
        public double ExcelPageHeightMin
        {
            get { return _excelPageHeightMin; }
            set { _excelPageHeightMin = value; }
        }

        [DataMember(Name = "excelPageHeightMax")]
        public double ExcelPageHeightMax
        {
            get { return _excelPageHeightMax; }
            set { _excelPageHeightMax = value; }
        }

        [DataMember(Name = "excelRenderHeadersAndFooters")]
        public bool? IsExcelRenderHeadersAndFooters
        {
            get { return _excelRenderHeadersAndFooters; }
            set { _excelRenderHeadersAndFooters = value; }
        }

        [DataMember(Name = "excelRenderGridlines")]
        public string ExcelRenderGridlines
        {
            get { return _excelRenderGridlines; }
            set { _excelRenderGridlines = value; }
        }

        [DataMember(Name = "excelRenderHiddenContent")]
        public bool? IsExcelRenderHiddenContent
        {
            get { return _excelRenderHiddenContent; }
            set { _excelRenderHiddenContent = value; }
        }

        [DataMember(Name = "excelRenderOnlyPrintArea")]
        public bool? IsExcelRenderOnlyPrintArea
        {
            get { return _excelRenderOnlyPrintArea; }
            set { _excelRenderOnlyPrintArea = value; }
        }

        [DataMember(Name = "excelPaginationDimensionsMode")]
        public string ExcelPaginationDimensionsMode
        {
            get { return _excelPaginationDimensionsMode; }
            set { _excelPaginationDimensionsMode = value; }
        }

        [DataMember(Name = "excelMarginsMode")]
        public string ExcelMarginsMode
        {
            get { return _excelMarginsMode; }
            set { _excelMarginsMode = value; }
        }

        [DataMember(Name = "excelAutoFitColumns")]
        public bool? IsExcelAutoFitColumns
        {
            get { return _excelAutoFitColumns; }
            set { _excelAutoFitColumns = value; }
        }

        [DataMember(Name = "excelAutoFitRows")]
        public bool? IsExcelAutoFitRows
        {
            get { return _excelAutoFitRows; }
            set { _excelAutoFitRows = value; }
        }

        /// <summary>
        /// The wire name wordRenderComments differs from the field _renderWordComments, and the
        /// value is a string rather than a flag.
        /// </summary>
        [DataMember(Name = "wordRenderComments")]
        public string WordRenderComments
        {
            get { return _renderWordComments; }
            set { _renderWordComments = value; }
        }

        /// <summary>
        /// Serialized as fitInlineImages, without a word prefix, although the property name carries
        /// one.
        /// </summary>
        [DataMember(Name = "fitInlineImages")]
        public bool? IsWordFitInlineImages
        {
            get { return _fitWordInlineImages; }
            set { _fitWordInlineImages = value; }
        }

        /// <summary>
        /// Nested Header object, which is null when header is absent.
        /// </summary>
        [DataMember(Name = "header")]
        public Header WordHeader
        {
            get { return _header; }
            set { _header = value; }
        }

        /// <summary>
        /// Serialized as wordTrackedChanges while the backing field is _renderTrackChanges. The
        /// value is a string mode, not a boolean.
        /// </summary>
        [DataMember(Name = "wordTrackedChanges")]
        public string WordTrackedChanges
        {
            get { return _renderTrackChanges; }
            set { _renderTrackChanges = value; }
        }
    }
}
