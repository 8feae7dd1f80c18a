namespace MiveNia
{
    public class ErrorReportingReportErrorRequestData
    {
        public string gid { get; set; }     // service name and viewingSession gid
        /// <summary>
        /// Sent as a string, not a number, so the seconds value must be formatted before it is
        /// assigned.
        /// </summary>
        public string time { get; set; }    // time at which the error happened in seconds since the UNIX epoch
        public string resourceType { get; set; }    // resource type
        public string resourceId { get; set; }      // resource id
        /// <summary>
        /// Ints default to 0, so an unset relevance is still sent as 0.
        /// </summary>
        public int relevance { get; set; }          // error relevance
        public string errorCode { get; set; }       // error code
        public string service { get; set; }         // component name, e.g. 'Viewing Session Workflow'
    }

    public class ErrorReportingReportErrorRequest
    {
        public ErrorReportingReportErrorRequestData data { get; set; }
    }
}
