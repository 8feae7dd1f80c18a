using CommonCode;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web;

/// <summary>
/// Cached session properties
/// </summary>
public class ViewingSessionProperties
{
  /// <summary>Constructor</summary>
  public ViewingSessionProperties()
  {
    // Collections start empty rather than null.
    this.origin = new Dictionary<string, string>();
    this.render = new DocumentRenderProperties();
    this.watermarks = new List<WatermarkProperties>();
    this.allowedClientFileFormats = new List<string>();
    // Each session gets a fresh dictionary from DefaultConfiguration, so flag edits on one session
    // don't reach another.
    this._features = FeatureFlags.DefaultConfiguration;
  }

  /// <summary>
  /// Initial requested origin page(s) (selection of start/end pages within the document)
  /// </summary>
  public Dictionary<string, string> origin { get; set; }

  /// <summary>
  /// Document rendering (page selection and zoom etc.)
  /// </summary>
  public DocumentRenderProperties render { get; set; }

  /// <summary>
  /// Password for document-editing and document emailing
  /// </summary>
  public String password { get; set; }

  /// <summary>
  /// Text to be watermarked across document rendering
  /// </summary>
  public String watermarkText { get; set; }

  /// <summary>
  /// External Id associated with the session, for use in subsequent requests
  /// </summary>
  public String externalId { get; set; }

  /// <summary>
  /// Attachment index originally requested (for port-fwd, to ensure re-creation of the correct viewing session)
  /// </summary>
  public int attachmentIndex { get; set; }

  /// <summary>
  /// Attachment display name originally requested (for port-fwd, to ensure re-creation of the correct viewing session)
  /// </summary>
  public String attachmentDisplayName { get; set; }

  /// <summary>
  /// TenantID assigned for the session
  /// </summary>
  public String tenantId { get; set; }

  /// <summary>
  /// Time stamp of the session's creation time
  /// </summary>
  public String creationTime { get; set; }

  /// <summary>
  /// Count of initial pages requested from the server
  /// </summary>
  public int countOfInitialPages { get; set; }

  /// <summary>
  /// Server-side path of the source document
  /// </summary>
  public String documentSource { get; set; }

  /// <summary>
  /// Original file name extension
  /// </summary>
  public String documentExtension { get; set; }

  /// <summary>
  /// Requested caching for the session
  /// </summary>
  public String serverCaching { get; set; }

  /// <summary>
  /// Minimum number of seconds that documents must have in the cache before they can be removed, even when over the count limit
  /// </summary>
  public int minSecondsAvailable { get; set; }

  /// <summary>
  /// Time stamp of when PDF creation started for the session
  /// </summary>
  public String startConverting { get; set; }

  /// <summary>
  /// Content type for the document
  /// </summary>
  public String contentType { get; set; }

  /// <summary>
  /// Encryption scheme of page content
  /// </summary>
  public String pageContentEncryption { get; set; }

  /// <summary>
  /// List of watermark property sets (added after session has been created)
  /// </summary>
  public List<WatermarkProperties> watermarks { get; set; }

  /// <summary>
  /// List of client file format codes available for export from this session
  /// </summary>
  public List<String> allowedClientFileFormats { get; set; }

  /// <summary>
  /// Content indexing status for the document
  /// </summary>
  public String serverSideSearch { get; set; }

  /// <summary>
  /// Feature flags
  /// </summary>
  public Dictionary<string, bool> _features { get; set; }

  /// <summary>
  /// Feature flags are written only while _serialize_internals is true.
  /// </summary>
  public bool ShouldSerialize_features()
  {
    return this._serialize_internals;
  }

  /// <summary>
  /// Checks if a feature is enabled
  /// </summary>
  /// <param name="feature"></param>
  /// <returns>true if enabled, false otherwise</returns>
  public bool IsFeatureEnabled(string feature)
  {
    // A null dictionary or an unknown flag counts as disabled.
    return this._features != null && this._features.ContainsKey(feature) && this._features[feature];
  }

  /// <summary>
  /// Affinity token used for consistent routing of the session accross instances
  /// </summary>
  public string affinityToken { get; set; }

  /// <summary>
  /// Indicates wether to include affinity token in session properties
  /// </summary>
  public bool ShouldSerializeaffinityToken()
  {
    // A null token is omitted, but an empty string is still written.
    if (affinityToken == null)
      return false;

    return true;
  }

  /// <summary>
  /// Defaults to true. Setting it to false hides both _features and _restrictions from the
  /// serialized output.
  /// </summary>
  internal bool _serialize_internals = true;

  /// <summary>
  /// Information regarding all session property restrictions
  /// </summary>
  public RestrictionProperties _restrictions { get; set; }

  /// <summary>
  /// Indicates wether to include _restriction object into session properties or not
  /// </summary>
  /// <returns></returns>
  public bool ShouldSerialize_restrictions()
  {
    // Omitted when null or when internals are hidden.
    return this._restrictions != null && this._serialize_internals;
  }

  /// <summary>
  /// Decide if viewing session is expired after a point in time
  /// </summary>
  /// <param name="date">Point in time</param>
  /// <returns></returns>
  public bool IsExpiredAfter(DateTime date)
  {
    // Example: minSecondsAvailable of 600 and a date of 12:00:00 UTC give a threshold of 11:50:00.
    // A session created at 11:45:00 compares lower, so it is expired.
    var minSecondsAvailable = TimeSpan.FromSeconds(this.minSecondsAvailable);
    // A Local or Unspecified date is converted from local time. The "o" format gives fixed-width
    // UTC text, so string order matches time order only if creationTime uses the same format.
    string expiredFrom = (date - minSecondsAvailable).ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
    // String.Compare treats null as less than any string, so a null creationTime always counts as
    // expired.
    return String.Compare(this.creationTime, expiredFrom) < 0;
  }
}
