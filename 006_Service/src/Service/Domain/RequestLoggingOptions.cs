namespace Service.Domain
{
    internal class RequestLoggingOptions
    {
        /// <summary>
        /// Gets the default logging options
        /// </summary>
        public static readonly RequestLoggingOptions Default = new RequestLoggingOptions();

        public RequestLoggingOptions()
        {
            // Body logging is on unless turned off, so the shared Default instance permits logging
            // request and response bodies.
            LogResponseBody = true;
        }

        /// <summary>
        /// If false, we must only log the request URL. If true, we can log request and response bodies
        /// </summary>
        public bool LogResponseBody { get; set; }
    }
}
