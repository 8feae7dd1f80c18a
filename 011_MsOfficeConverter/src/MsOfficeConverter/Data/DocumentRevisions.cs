/*
 * Holds a revision scan's results in memory: a total count, the list of Revision entries, and a
 * table of page sizes and side margins keyed by page number. Pages are registered with AddPage and
 * read back with GetPage. The count and the list are plain settable values that
 * DocumentRevisionsResponse copies out for serialization.
 */
using System.Collections.Generic;

namespace MsOfficeConverter.Data
{
    public class DocumentRevisions
    {
        /// <summary>
        /// Stored apart from the Revisions list, so nothing here keeps it equal to Revisions.Count.
        /// </summary>
        private int _count;

        /// <summary>
        /// Keyed by page number. Dictionary.Add throws ArgumentException when AddPage is called
        /// twice for the same page.
        /// </summary>
        private readonly Dictionary<int, DocumentPageSize> _documentPages =
            new Dictionary<int, DocumentPageSize>();

        private List<Revision> _revisions;

        public class DocumentPageSize
        {
            private double _width;
            private double _height;
            private double _marginLeft;
            private double _marginRight;

            public double Width
            {
                get { return _width; }
                set { _width = value; }
            }

            public double Height
            {
                get { return _height; }
                set { _height = value; }
            }

            public double MarginLeft
            {
                get { return _marginLeft; }
                set { _marginLeft = value; }
            }

            public double MarginRight
            {
                get { return _marginRight; }
                set { _marginRight = value; }
            }
        }

        public int TotalRevisionCount
        {
            get { return _count; }
            set { _count = value; }
        }

        public List<Revision> Revisions
        {
            get { return _revisions; }
            set { _revisions = value; }
        }

        public DocumentPageSize GetPage(int page)
        {
            DocumentPageSize pageSize;
            // A page that was never added returns null rather than throwing, so callers must check
            // the result.
            if (!_documentPages.TryGetValue(page, out pageSize))
            {
                return null;
            }
            return pageSize;
        }

        public void AddPage(int page, DocumentRevisions.DocumentPageSize pageSize)
        {
            _documentPages.Add(page, pageSize);
        }
    }
}
