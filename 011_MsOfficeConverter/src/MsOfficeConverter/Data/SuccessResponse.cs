/*
 * Wraps one operation result for serialization. Each of the eight constructors fills a single
 * property and leaves the other seven null. Every member sets EmitDefaultValue = false, so those
 * nulls are left out, and the output carries only one named member such as load, convert or
 * saveAs. Readers tell which operation succeeded by which member is present. The setters are
 * private, so the chosen result cannot be swapped after construction.
 */
using System.Runtime.Serialization;

namespace MsOfficeConverter.Data
{
    [DataContract]
    public class SuccessResponse
    {
        /// <summary>
        /// Per instance, at most one of these eight fields is non-null: the one set by the
        /// constructor that ran.
        /// </summary>
        private LoadResponse _loadResponse;
        private DocumentAttributesResponse _documentAttributesResponse;
        private ConvertResponse _convertResponse;
        private CloseResponse _closeResponse;
        private CompareResponse _compareResponse;
        private DocumentRevisionsResponse _documentRevisionsResponse;
        private SaveAsResponse _saveAsResponse;
        private ExportShapesResponse _exportShapesResponse;

        /// <summary>
        /// The overload is picked by the argument's compile-time type. A typed null argument leaves
        /// all eight members null, so the serialized object has no members at all.
        /// </summary>
        public SuccessResponse(LoadResponse resp)
        {
            LoadResponse = resp;
        }

        public SuccessResponse(DocumentAttributesResponse resp)
        {
            DocumentAttributesResponse = resp;
        }

        public SuccessResponse(ConvertResponse resp)
        {
            ConvertResponse = resp;
        }

        public SuccessResponse(CloseResponse resp)
        {
            CloseResponse = resp;
        }

        public SuccessResponse(CompareResponse resp)
        {
            CompareResponse = resp;
        }

        public SuccessResponse(DocumentRevisionsResponse resp)
        {
            DocumentRevisionsResponse = resp;
        }

        public SuccessResponse(SaveAsResponse resp)
        {
            SaveAsResponse = resp;
        }

        public SuccessResponse(ExportShapesResponse resp)
        {
            ExportShapesResponse = resp;
        }

        /// <summary>
        /// EmitDefaultValue = false omits the member from the output when it is null, instead of
        /// writing an explicit null. Every member below is marked the same way.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "load")]
        public LoadResponse LoadResponse
        {
            get { return _loadResponse; }
            private set { _loadResponse = value; }
        }

        [DataMember(EmitDefaultValue = false, Name = "documentAttributes")]
        public DocumentAttributesResponse DocumentAttributesResponse
        {
            get { return _documentAttributesResponse; }
            private set { _documentAttributesResponse = value; }
        }

        [DataMember(EmitDefaultValue = false, Name = "convert")]
        public ConvertResponse ConvertResponse
        {
            get { return _convertResponse; }
            private set { _convertResponse = value; }
        }

        [DataMember(EmitDefaultValue = false, Name = "close")]
        public CloseResponse CloseResponse
        {
            get { return _closeResponse; }
            private set { _closeResponse = value; }
        }

        [DataMember(EmitDefaultValue = false, Name = "compare")]
        public CompareResponse CompareResponse
        {
            get { return _compareResponse; }
            private set { _compareResponse = value; }
        }

        /// <summary>
        /// Under documentRevisions this wraps the totalChangeCount and changes fields of
        /// DocumentRevisionsResponse.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "documentRevisions")]
        public DocumentRevisionsResponse DocumentRevisionsResponse
        {
            get { return _documentRevisionsResponse; }
            private set { _documentRevisionsResponse = value; }
        }

        [DataMember(EmitDefaultValue = false, Name = "saveAs")]
        public SaveAsResponse SaveAsResponse
        {
            get { return _saveAsResponse; }
            private set { _saveAsResponse = value; }
        }

        /// <summary>
        /// A new operation would need a field, a constructor and a property marked EmitDefaultValue
        /// = false like this one, so that it too is omitted when unset.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "exportShapes")]
        public ExportShapesResponse ExportShapesResponse
        {
            get { return _exportShapesResponse; }
            private set { _exportShapesResponse = value; }
        }
    }
}
