/*
 * Serializable reply built from a DocumentRevisions snapshot. It exposes the total under the wire
 * name totalChangeCount and the list under changes.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace MsOfficeConverter.Data
{
    [DataContract]
    public class DocumentRevisionsResponse : OfficeResponse
    {
        private int _totalRevisionCount;
        private List<Revision> _revisions;

        [DataMember(Name = "totalChangeCount")]
        public int TotalRevisionCount
        {
            get { return _totalRevisionCount; }
            private set { _totalRevisionCount = value; }
        }

        [DataMember(Name = "changes")]
        public List<Revision> Revisions
        {
            get { return _revisions; }
            private set { _revisions = value; }
        }

        /// <summary>
        /// Copies the list reference, not its items, so later edits to the source list show up
        /// here. A null argument throws NullReferenceException.
        /// </summary>
        public DocumentRevisionsResponse(DocumentRevisions revisions)
        {
            TotalRevisionCount = revisions.TotalRevisionCount;
            Revisions = revisions.Revisions;
        }
    }
}
