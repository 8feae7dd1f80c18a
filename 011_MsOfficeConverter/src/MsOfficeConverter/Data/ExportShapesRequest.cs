/*
 * Request contract for exporting shapes. The destination (dst) and format (destFormat) must both
 * be present, or deserialization throws.
 */
using System.Runtime.Serialization;

namespace MsOfficeConverter.Data
{
    [DataContract]
    public class ExportShapesRequest
    {
        private string _dst;
        private string _format;
        private string _sheetName;

        [DataMember(IsRequired = true, Name = "dst")]
        public string Destination
        {
            get { return _dst; }
            set { _dst = value; }
        }

        [DataMember(IsRequired = true, Name = "destFormat")]
        public string Format
        {
            get { return _format; }
            set { _format = value; }
        }

        /// <summary>
        /// IsRequired = false means a missing sheetName deserializes without error and leaves the
        /// property null.
        /// </summary>
        [DataMember(IsRequired = false, Name = "sheetName")]
        public string SheetName
        {
            get { return _sheetName; }
            set { _sheetName = value; }
        }
    }
}
