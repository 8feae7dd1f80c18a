/// <summary>
/// A viewing session from the past
/// </summary>
public class HistoricalViewingSession
{
    /// <summary>
    /// Time, in UTC, when this session began.
    /// </summary>
    public string startTime { get; set; }

    /// <summary>
    /// External identifier, if this is getting access with a shared externalAuth token.
    /// </summary>
    public string externalId { get; set; }

    /// <summary>
    /// Identifier for this viewing session.
    /// </summary>
    public string viewingSessionId { get; set; }
}
