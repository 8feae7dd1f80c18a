/*
 * Serializable description of one worksheet: its name, the index of its first page, and how many
 * pages it spans.
 */
using System.Runtime.Serialization;

namespace MsOfficeConverter.Data
{
    [DataContract]
    public class SheetInfo
    {
        private string _name;
        private int _firstPageIndex;
        private int _pageCount;

        [DataMember(Name = "name", Order = 0)]
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        /// <summary>
        /// With FirstPageIndex 3 and PageCount 2, the sheet spans page indexes 3 and 4. Nothing
        /// here checks that different sheets' ranges stay apart.
        /// </summary>
        [DataMember(Name = "firstPageIndex", Order = 1)]
        public int FirstPageIndex
        {
            get { return _firstPageIndex; }
            set { _firstPageIndex = value; }
        }

        [DataMember(Name = "pageCount", Order = 2)]
        public int PageCount
        {
            get { return _pageCount; }
            set { _pageCount = value; }
        }
    }
}
