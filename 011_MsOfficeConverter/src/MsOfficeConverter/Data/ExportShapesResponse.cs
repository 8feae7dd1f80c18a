/*
 * Serializable reply that exposes the shape list from a WorkbookShapes result under the wire name
 * shapes.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace MsOfficeConverter.Data
{
    [DataContract]
    public class ExportShapesResponse : OfficeResponse
    {
        private List<WorkbookShape> _shapes;

        [DataMember(Name = "shapes")]
        public List<WorkbookShape> Shapes
        {
            get { return _shapes; }
            private set { _shapes = value; }
        }

        public ExportShapesResponse(WorkbookShapes shapes)
        {
            // Assigns the field directly and shares the caller's list reference rather than
            // copying it.
            _shapes = shapes.Shapes;
        }
    }
}
