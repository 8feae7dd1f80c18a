/*
 * The response to a relation report, carrying a relationId string inside a data wrapper.
 */
namespace MiveNia
{
    public class ErrorReportingReportRelationResponseData
    {
        public string relationId { get; set; }
    }

    public class ErrorReportingReportRelationResponse
    {
        public ErrorReportingReportRelationResponseData data { get; set; }
    }
}
