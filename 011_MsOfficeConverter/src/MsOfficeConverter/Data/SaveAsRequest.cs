/*
 * Request contract for saving to a new location. Both the destination (dst) and the target format
 * (destFormat) are required, so deserialization throws if either is missing.
 */
using System.Runtime.Serialization;

namespace MsOfficeConverter.Data
{
    [DataContract]
    public class SaveAsRequest
    {
        private string _destination;
        private string _format;

        [DataMember(IsRequired = true, Name = "dst")]
        public string Destination
        {
            get { return _destination; }
            set { _destination = value; }
        }

        [DataMember(IsRequired = true, Name = "destFormat")]
        public string Format
        {
            get { return _format; }
            set { _format = value; }
        }
    }
}
