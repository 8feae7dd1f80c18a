/*
 * Serializable reply to a load. It reports under passwordProtected whether the document had a
 * password, and the constructor fixes that flag because there is no public setter.
 */
using System.Runtime.Serialization;

namespace MsOfficeConverter.Data
{
    [DataContract]
    public class LoadResponse : OfficeResponse
    {
        private bool _documentHasPassword;

        [DataMember(Name = "passwordProtected")]
        public bool DocumentHasPassword
        {
            get { return _documentHasPassword; }
            private set { _documentHasPassword = value; }
        }

        public LoadResponse(bool documentHasPassword)
        {
            DocumentHasPassword = documentHasPassword;
        }
    }
}
