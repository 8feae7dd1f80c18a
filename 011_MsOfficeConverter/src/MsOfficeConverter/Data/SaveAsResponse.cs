/*
 * Save-as reply that declares no members beyond what OfficeResponse provides.
 */
using System.Runtime.Serialization;

namespace MsOfficeConverter.Data
{
    [DataContract]
    public class SaveAsResponse : OfficeResponse
    {

    }
}
