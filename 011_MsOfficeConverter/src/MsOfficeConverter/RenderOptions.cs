using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using MsOfficeConverter.Data;

namespace MsOfficeConverter
{
    /// <summary>
    /// The representation of the JSON object to configure rendering of supported Office file formats.
    /// </summary>
    [DataContract]
    public class RenderOptions
    {
        #region Variables

        private bool excelPagination;
        private double excelPageWidthMin;
        private double excelPageWidthMax;
        private double excelPageHeightMin;
        private double excelPageHeightMax;
        private bool excelRenderHeadersAndFooters;
        private ExcelGridlinesRenderMode excelRenderGridlines;
        private bool excelRenderHiddenContent;
        private bool excelRenderOnlyPrintArea;
        private bool excelOverrideDimensions;
        private bool excelRemoveMargins;
        private bool excelAutoFitColumns;
        private bool excelAutoFitRows;
        private bool wordFitInlineImages;
        private bool powerPointRenderHiddenSlides;
        private WordRenderCommentsMode wordRenderComments;
        private WordTrackedChangesMode wordTrackedChanges;
        private WordHeader wordHeader;

        #endregion

        #region  Constructors

        public RenderOptions()
        {
            Reset();
        }

        public RenderOptions(LoadRequest loadOptions)
        {
            Copy(loadOptions);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Use pagination for Excel workbooks. The default is true.
        /// </summary>
        [DataMember(EmitDefaultValue = true, Name = "ExcelPagination", Order = 0)]
        public bool ExcelPagination
        {
            get { return excelPagination; }
            set { excelPagination = value; }
        }

        /// <summary>
        /// Override default width for Excel workbooks. The default is 11 in.
        /// The specified value is used if the ExcelPagination property is set to true.
        /// </summary>
        [DataMember(EmitDefaultValue = true, Name = "ExcelPageWidthMin", Order = 1)]
        public double ExcelPageWidthMin
        {
            get { return excelPageWidthMin; }
            set { excelPageWidthMin = value; }
        }

        /// <summary>
        /// Override default width for Excel workbooks. The default is 22 in.
        /// The specified value is used if the ExcelPagination property is set to true.
        /// </summary>
        [DataMember(EmitDefaultValue = true, Name = "ExcelPageWidthMax", Order = 2)]
        public double ExcelPageWidthMax
        {
            get { return excelPageWidthMax; }
            set { excelPageWidthMax = value; }
        }

        /// <summary>
        /// Override default height for Excel workbooks. The default is 8.5 in.
        /// The specified value is used if the ExcelPagination property is set to true.
        /// </summary>
        [DataMember(EmitDefaultValue = true, Name = "ExcelPageHeightMin", Order = 3)]
        public double ExcelPageHeightMin
        {
            get { return excelPageHeightMin; }
            set { excelPageHeightMin = value; }
        }

        /// <summary>
        /// Override default height for Excel workbooks. The default is 17 in.
        /// The specified value is used if the ExcelPagination property is set to true.
        /// </summary>
        [DataMember(EmitDefaultValue = true, Name = "ExcelPageHeightMax", Order = 4)]
        public double ExcelPageHeightMax
        {
            get { return excelPageHeightMax; }
            set { excelPageHeightMax = value; }
        }

        /// <summary>
        /// Render headers and footers for Excel workbooks. The default is true.
        /// </summary>
        [DataMember(EmitDefaultValue = true, Name = "ExcelRenderHeadersAndFooters", Order = 5)]
        public bool ExcelRenderHeadersAndFooters
        {
            get { return excelRenderHeadersAndFooters; }
            set { excelRenderHeadersAndFooters = value; }
        }

        /// <summary>
        /// Render gridlines for Excel workbooks. A value of Render (default) renders the gridlines, no matter its original value stored in the document.
        /// A value of Preserve keeps the gridlines as stored in the original document. A value of Hide always hides the gridlines.
        /// </summary>
        [DataMember(Name = "ExcelRenderGridlines", Order = 6)]
        public ExcelGridlinesRenderMode ExcelRenderGridlines
        {
            get { return excelRenderGridlines; }
            set { excelRenderGridlines = value; }
        }

        /// <summary>
        /// Render hidden content for Excel workbooks. The default is true.
        /// </summary>
        [DataMember(EmitDefaultValue = true, Name = "ExcelRenderHiddenContent", Order = 7)]
        public bool ExcelRenderHiddenContent
        {
            get { return excelRenderHiddenContent; }
            set { excelRenderHiddenContent = value; }
        }

        /// <summary>
        /// Render only print range for Excel workbooks. The default is false.
        /// </summary>
        [DataMember(EmitDefaultValue = true, Name = "ExcelRenderOnlyPrintArea", Order = 8)]
        public bool ExcelRenderOnlyPrintArea
        {
            get { return excelRenderOnlyPrintArea; }
            set { excelRenderOnlyPrintArea = value; }
        }

        [DataMember(EmitDefaultValue = true, Name = "ExcelOverrideDimensions", Order = 9)]
        public bool ExcelOverrideDimensions
        {
            get { return excelOverrideDimensions; }
            set { excelOverrideDimensions = value; }
        }


        [DataMember(EmitDefaultValue = true, Name = "ExcelRemoveMargins", Order = 10)]
        public bool ExcelRemoveMargins
        {
            get { return excelRemoveMargins; }
            set { excelRemoveMargins = value; }
        }

        /// <summary>
        /// Auto-fit the dimensions of the columns. The default is false.
        /// </summary>
        [DataMember(EmitDefaultValue = true, Name = "ExcelAutoFitColumns", Order = 11)]
        public bool ExcelAutoFitColumns
        {
            get { return excelAutoFitColumns; }
            set { excelAutoFitColumns = value; }
        }

        /// <summary>
        /// Auto-fit the dimensions of the rows. The default is false.
        /// </summary>
        [DataMember(EmitDefaultValue = true, Name = "ExcelAutoFitRows", Order = 12)]
        public bool ExcelAutoFitRows
        {
            get { return excelAutoFitRows; }
            set { excelAutoFitRows = value; }
        }

        /// <summary>
        /// Fit inline images to page for Word documents. The default is false.
        /// </summary>
        [DataMember(EmitDefaultValue = true, Name = "WordFitInlineImages", Order = 13)]
        public bool WordFitInlineImages
        {
            get { return wordFitInlineImages; }
            set { wordFitInlineImages = value; }
        }

        /// <summary>
        /// Render hidden slides content for PowerPoint presentations. The default is false.
        /// </summary>
        [DataMember(EmitDefaultValue = true, Name = "PowerPointRenderHiddenSlides", Order = 14)]
        public bool PowerPointRenderHiddenSlides
        {
            get { return powerPointRenderHiddenSlides; }
            set { powerPointRenderHiddenSlides = value; }
        }

        /// <summary>
        /// Render comments for Word documents. A value of Render (default) renders the comments. A value of Hide doesn't render the comments.
        /// </summary>
        [DataMember(Name = "WordRenderComments", Order = 14)]
        public WordRenderCommentsMode WordRenderComments
        {
            get { return wordRenderComments; }
            set { wordRenderComments = value; }
        }

        /// <summary>
        /// Render changes from DOCX file. A value of Preserve (default) preserves changes in the document, AcceptAll accepts all changes from DOCX file and RejectAll rejects all changes.
        /// </summary>
        [DataMember(Name = "WordTrackedChanges", Order = 15)]
        public WordTrackedChangesMode WordTrackedChanges
        {
            get { return wordTrackedChanges; }
            set { wordTrackedChanges = value; }
        }

        /// <summary>
        /// Render header for Word Documents
        /// </summary>
        public WordHeader WordHeader
        {
            get { return wordHeader; }
            set { wordHeader = value; }
        }

        #endregion

        /// <summary>
        /// Method to de-serialize JSON string into type RenderOptions
        /// </summary>
        /// <returns>RenderOptions Object - populated from JSON string</returns>
        public static RenderOptions Deserialize(Stream jsonStream)
        {
            var serializer = new DataContractJsonSerializer(typeof(RenderOptions));
            return (RenderOptions)serializer.ReadObject(jsonStream);
        }

        [OnDeserializing]
        private void OnDeserializing(StreamingContext context)
        {
            Reset();
        }

        /// <summary>
        /// Method to serialize the object into JSON string
        /// </summary>
        /// <returns>Json string.</returns>
        public string Serialize()
        {
            byte[] response;

                using (var stream = new MemoryStream())
                {
                    var serializer = new DataContractJsonSerializer(typeof(RenderOptions));
                    serializer.WriteObject(stream, this);
                    response = stream.ToArray();
                }
            return Encoding.UTF8.GetString(response);
        }

        /// <summary>
        /// Resets the fields to default values.
        /// </summary>
        public void Reset()
        {
            ExcelPagination = true;
            ExcelPageWidthMin = 11.0;
            ExcelPageWidthMax = 22.0;
            ExcelPageHeightMin = 8.5;
            ExcelPageHeightMax = 17.0;
            ExcelRenderHeadersAndFooters = true;
            ExcelRenderGridlines = ExcelGridlinesRenderMode.Render;
            ExcelRenderHiddenContent = true;
            ExcelRenderOnlyPrintArea = false;
            ExcelOverrideDimensions = true;
            ExcelRemoveMargins = true;
            ExcelAutoFitColumns = false;
            ExcelAutoFitRows = false;

            WordFitInlineImages = false;

            PowerPointRenderHiddenSlides = false;

            WordTrackedChanges = WordTrackedChangesMode.Preserve;
            WordHeader = null;
            WordRenderComments = WordRenderCommentsMode.Render;
        }

        /// <summary>
        /// Copies the render options from another <see cref="MsOfficeConverter.Data.LoadRequest"/>.
        /// </summary>
        /// <param name="loadOptions">options to be copied</param>
        public void Copy(LoadRequest loadOptions)
        {
            if (null == loadOptions)
            {
                Reset();
                return;
            }

            ExcelPagination = loadOptions.IsExcelPagination ?? true;
            ExcelPageWidthMin = loadOptions.ExcelPageWidthMin;
            ExcelPageWidthMax = loadOptions.ExcelPageWidthMax;
            ExcelPageHeightMin = loadOptions.ExcelPageHeightMin;
            ExcelPageHeightMax = loadOptions.ExcelPageHeightMax;
            ExcelRenderHeadersAndFooters = loadOptions.IsExcelRenderHeadersAndFooters ?? true;
            ExcelRenderHiddenContent = loadOptions.IsExcelRenderHiddenContent ?? true;
            ExcelRenderOnlyPrintArea = loadOptions.IsExcelRenderOnlyPrintArea ?? false;
            ExcelOverrideDimensions = !"Preserve".Equals(loadOptions.ExcelPaginationDimensionsMode, StringComparison.OrdinalIgnoreCase);
            ExcelRemoveMargins = !"Preserve".Equals(loadOptions.ExcelMarginsMode, StringComparison.OrdinalIgnoreCase);
            ExcelAutoFitColumns = loadOptions.IsExcelAutoFitColumns ?? false;
            ExcelAutoFitRows = loadOptions.IsExcelAutoFitRows ?? false;

            WordFitInlineImages = loadOptions.IsWordFitInlineImages ?? false;

            PowerPointRenderHiddenSlides = false;
            WordHeader = loadOptions.WordHeader != null ? new WordHeader(loadOptions.WordHeader) : null;
            WordTrackedChangesMode parsedWordTrackedChanges;
            if (!Enum.TryParse(loadOptions.WordTrackedChanges, true, out parsedWordTrackedChanges))
            {
                parsedWordTrackedChanges = WordTrackedChangesMode.Preserve;
            }

            WordTrackedChanges = parsedWordTrackedChanges;

            ExcelGridlinesRenderMode parsedGridlinesRenderMode;
            if (!Enum.TryParse(loadOptions.ExcelRenderGridlines, true, out parsedGridlinesRenderMode))
            {
                parsedGridlinesRenderMode = ExcelGridlinesRenderMode.Render;
            }

            ExcelRenderGridlines = parsedGridlinesRenderMode;


			WordRenderCommentsMode parsedRenderCommentsMode;
			if (!Enum.TryParse(loadOptions.WordRenderComments, true, out parsedRenderCommentsMode))
			{
				parsedRenderCommentsMode = WordRenderCommentsMode.Render;
			}

			WordRenderComments = parsedRenderCommentsMode;
        }

        /// <summary>
        /// Enumeration for specifying render mode for Excel grid lines.
        /// </summary>
        public enum ExcelGridlinesRenderMode
        {
            /// <summary>
            /// Show Excel grid lines when rendered
            /// </summary>
            Render,
            /// <summary>
            /// Preserve spreadsheet grid line settings when rendered
            /// </summary>
            Preserve,
            /// <summary>
            /// Hide Excel grid lines when rendered
            /// </summary>
            Hide
        }

        public enum WordTrackedChangesMode
        {
            Preserve,
            AcceptAll,
            RejectAll
        }

        public enum WordRenderCommentsMode
        {
            /// <summary>
            /// Render comments present in Word document.
            /// </summary>
            Render,
            /// <summary>
            /// Do not render comments present in Word document.
            /// </summary>
            Hide
        }

        public enum ExcelPaginationDimensionsModeType
        {
            Override,
            Preserve
        }

        public enum ExcelMarginsModeType
        {
            Remove,
            Preserve
        }
    }
}
