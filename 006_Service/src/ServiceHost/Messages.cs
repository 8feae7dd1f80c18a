/// <summary>
/// Represents a message communicating page level or document level failures
/// </summary>
class PageFailedMessage
{
    /// <summary>
    /// User friendly message to be displayed
    /// </summary>
    public string endUserMessage { get; set; }

    /// <summary>
    /// HTTP status code
    /// </summary>
    public int httpStatus { get; set; }

    /// <summary>
    /// Error number from Drarivan error.h
    /// </summary>
    public int drarivanErrorNumber { get; set; }

    /// <summary>
    /// Constructor
    /// </summary>
    public PageFailedMessage()
    {
        // The status starts at 580 rather than zero, so a message whose status was never set still
        // carries a nonzero value.
        httpStatus = 580;
    }
}
