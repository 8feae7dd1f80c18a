/*
 * The response to an error report, carrying an errorId string inside a data wrapper.
 */
namespace MiveNia
{
    public class ErrorReportingReportErrorResponseData
    {
        public string errorId { get; set; }
    }

    public class ErrorReportingReportErrorResponse
    {
        public ErrorReportingReportErrorResponseData data { get; set; }
    }
}
