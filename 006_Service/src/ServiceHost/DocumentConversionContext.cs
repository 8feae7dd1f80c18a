/// <summary>
/// Holds one settable string, contextId, and no other state or behavior.
/// </summary>
public class DocumentConversionContext
{
    public string contextId { get; set; }
}
