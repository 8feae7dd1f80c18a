/*
 * Request contract asking for a window of revisions. StartIndex and Count are both marked
 * required, so deserialization throws when either is missing from the input.
 */
using System.Runtime.Serialization;

namespace MsOfficeConverter.Data
{
    [DataContract]
    public class DocumentRevisionsRequest
    {
        private int _startIndex;
        private int _count;

        [DataMember(IsRequired = true, Name = "startIndex")]
        public int StartIndex
        {
            get { return _startIndex; }
            set { _startIndex = value; }
        }

        [DataMember(IsRequired = true, Name = "count")]
        public int Count
        {
            get { return _count; }
            set { _count = value; }
        }
    }
}
