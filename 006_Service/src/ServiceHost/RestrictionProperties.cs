using CommonCode;

using System;
using System.Linq;
using System.Web;

/// <summary>
/// Information regarding all session property restrictions
/// </summary>
public class RestrictionProperties
{
  /// <summary>
  /// Indicates if delay within current session is enabled
  /// </summary>
  public Boolean delayEnabled { get; set; }

  /// <summary>
  /// Seconds remaining in current delay
  /// </summary>
  public int? delaySecondsRemaining { get; set; }

  // This function must be public, because this class needs to be accessed via reflection
  // but if public, then this function is ignored when seralizing the object
  // so to prevent this function from being interpreted as a property, we must start the name with "Should",
  // such that the serializer can hook to it
  public bool ShouldSerializedelaySecondsRemaining()
  {
    // The remaining seconds are written only while delay is enabled and a value is set. With delay
    // disabled, the value is omitted even if present.
    return delayEnabled ? delaySecondsRemaining != null : false;
  }

  /// <summary>
  /// Indicates if downloading is disabled for this session
  /// </summary>
  public Boolean downloadDisabled { get; set; }

  /// <summary>
  /// Indicates if markup burners are disabled
  /// </summary>
  public Boolean markupBurnersDisabled { get; set; }

  /// <summary>
  /// Indicates if form field info requests are disabled
  /// </summary>
  public Boolean formInfoDisabled { get; set; }

  /// <summary>
  /// Indicates if file retrieval is disabled by the client
  /// </summary>
  public Boolean clientFileRetrievalDisabled { get; set; }
}
