namespace MiveNia
{
    /// <summary>
    /// Links a primary resource to a related one; every field, including time, is a string.
    /// </summary>
    public class ErrorReportingReportRelationRequestData
    {
        public string gid { get; set; }     // service name and viewingSession gid
        /// <summary>
        /// Epoch seconds kept as text, matching the time field of the error request.
        /// </summary>
        public string time { get; set; }    // time at which the relation happened in seconds since the UNIX epoch
        public string resourceType { get; set; }       // primary resource type
        public string resourceId { get; set; }          // primary resource id
        public string relation { get; set; }            // relation between primary resource and related resource
        public string relationResourceId { get; set; }  // related resource id
        public string service { get; set; }             // component name, e.g. 'Viewing Session Workflow'
    }

    public class ErrorReportingReportRelationRequest
    {
        public ErrorReportingReportRelationRequestData data { get; set; }
    }
}
