/*
 * Data contracts for the converter's JSON requests and responses. The DataMember names are the
 * wire names, which differ from the property names. All four response types derive from
 * OfficeResponse, so they share one base type.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace MsOfficeConverter.Data
{
    [DataContract]
    public abstract class OfficeResponse
    {
    }

    [DataContract]
    public class DocumentAttributesRequest
    {
        /// <summary>
        /// Here pageCount is a bool flag, while DocumentAttributesResponse uses the same wire name
        /// for an int.
        /// </summary>
        [DataMember(Name = "pageCount")]
        public bool IsPageCount { get; set; }
    }

    [DataContract]
    public class ConvertRequest
    {
        /// <summary>
        /// IsRequired makes deserialization fail when dst or pageNumber is missing;
        /// disableExternalHyperlinks defaults to false.
        /// </summary>
        [DataMember(IsRequired = true, Name = "dst")]
        public string Destination { get; set; }

        [DataMember(IsRequired = true, Name = "pageNumber")]
        public int PageNumber { get; set; }

        [DataMember(Name = "disableExternalHyperlinks")]
        public bool DisableExternalHyperlinks { get; set; }
    }

    [DataContract]
    public class CloseRequest
    {
    }

    [DataContract]
    public class CompareDocument
    {
        [DataMember(IsRequired = true, Name = "src")]
        public string Source { get; set; }

        [DataMember(Name = "password")]
        public string Password { get; set; }
    }

    [DataContract]
    public class CompareRequest
    {
        /// <summary>
        /// Both documents and the output path are required; a CompareDocument's password is
        /// optional and stays null when absent.
        /// </summary>
        [DataMember(IsRequired = true, Name = "originalDoc")]
        public CompareDocument OriginalDoc { get; set; }

        [DataMember(IsRequired = true, Name = "revisedDoc")]
        public CompareDocument RevisedDoc { get; set; }

        [DataMember(IsRequired = true, Name = "dst")]
        public string OutputFile { get; set; }
    }

    [DataContract]
    public class DocumentAttributesResponse : OfficeResponse
    {
        public DocumentAttributesResponse(int pageCount, List<SheetInfo> sheets)
        {
            PageCount = pageCount;
            Sheets = sheets;
        }

        /// <summary>
        /// DataContractSerializer can set members with private setters, so these are still filled
        /// when a response is deserialized.
        /// </summary>
        [DataMember(Name = "pageCount")]
        public int PageCount { get; private set; }

        /// <summary>
        /// EmitDefaultValue = false leaves sheets out of the output when the list is null.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "sheets")]
        public List<SheetInfo> Sheets { get; private set; }
    }

    [DataContract]
    public class ConvertResponse : OfficeResponse
    {
    }

    [DataContract]
    public class CloseResponse : OfficeResponse
    {
    }

    [DataContract]
    public class CompareResponse : OfficeResponse
    {
        public CompareResponse(bool originalDocumentHasPassword, bool revisedDocumentHasPassword)
        {
            OriginalDocumentHasPassword = originalDocumentHasPassword;
            RevisedDocumentHasPassword = revisedDocumentHasPassword;
        }

        [DataMember(Name = "originalPasswordProtected")]
        public bool OriginalDocumentHasPassword { get; private set; }

        [DataMember(Name = "revisedPasswordProtected")]
        public bool RevisedDocumentHasPassword { get; private set; }
    }
}
