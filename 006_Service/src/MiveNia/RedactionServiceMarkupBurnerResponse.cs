/*
 * Reply to a markup burn. It echoes the input document and markup ids, reports the process id,
 * state, percent complete and an error code, and gives the output document id.
 */
namespace MiveNia
{
    public class RedactionServiceMarkupBurnerResponseInput
    {
        public string documentFileId { get; set; }
        public string markupFileId { get; set; }
    }
    public class RedactionServiceMarkupBurnerResponseOutput
    {
        public string documentFileId { get; set; }
    }
    public class RedactionServiceMarkupBurnerResponse
    {
        public RedactionServiceMarkupBurnerResponseInput input { get; set; }
        public string processId { get; set; }
        public string state { get; set; }
        public int percentComplete { get; set; }
        public string errorCode { get; set; }
        public RedactionServiceMarkupBurnerResponseOutput output { get; set; }
    }
}
