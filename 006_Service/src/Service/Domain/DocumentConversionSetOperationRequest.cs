/*
 * Request envelope whose data is the conversion operation to set, including its contextId.
 */
namespace Service.Domain
{
    public class DocumentConversionSetOperationRequest
    {
        public DocumentConversionOperation data { get; set; }
    }
}
