/*
 * Serializable record of one revision: an id, the page it sits on, x and y coordinates, and a type
 * string.
 */
using System.Runtime.Serialization;

namespace MsOfficeConverter.Data
{
    [DataContract]
    public class Revision
    {
        private int _id;
        private int _pageNumber;
        private double _x;
        private double _y;
        private string _type;

        /// <summary>
        /// Order values 0 to 4 fix the element order as id, pageIndex, x, y, type, replacing the
        /// serializer's default alphabetical order.
        /// </summary>
        [DataMember(Name = "id", Order = 0)]
        public int Id
        {
            get { return _id; }
            set { _id = value; }
        }

        /// <summary>
        /// Property PageNumber is written under the wire name pageIndex.
        /// </summary>
        [DataMember(Name = "pageIndex", Order = 1)]
        public int PageNumber
        {
            get { return _pageNumber; }
            set { _pageNumber = value; }
        }

        [DataMember(Name = "x", Order = 2)]
        public double X
        {
            get { return _x; }
            set { _x = value; }
        }

        [DataMember(Name = "y", Order = 3)]
        public double Y
        {
            get { return _y; }
            set { _y = value; }
        }

        [DataMember(Name = "type", Order = 4)]
        public string Type
        {
            get { return _type; }
            set { _type = value; }
        }
    }
}
