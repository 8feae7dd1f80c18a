using System.Collections.Generic;

/// <summary>
/// Feature flags properties
/// </summary>
public class FeatureFlags
{
  /// <summary>
  /// Generic (unused) feature flag placeholder
  /// </summary>
  public const string genericFeatureFlag = "genericFeatureFlag";

  /// <summary>
  /// default feature flag configutation
  /// </summary>
  public static Dictionary<string, bool> DefaultConfiguration
  {
    get
    {
      // A new dictionary is built on every read, so a caller that edits its copy never changes
      // another caller's defaults.
      return new Dictionary<string, bool>()
      {
        { genericFeatureFlag, true }
      };
    }
  }
}
