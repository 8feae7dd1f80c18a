using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

// Reply of GET /viewingSessions/{id}/revisionData: one page of the comparison changes and where to continue.
public class DocumentComparisonRevisionDataParameters
{
	public List<Change> changes { get; set; } = new List<Change>();

	/// <summary>
	/// continueToken and continueAfter are left out of the JSON when null instead of being written
	/// as null.
	/// </summary>
	[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
	public string continueToken { get; set; }

	[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
	public int? continueAfter { get; set; }

	// One change as the document conversion service reported it; its fields other than type pass through.
	public class Change
	{
		public string type { get; set; }

		/// <summary>
		/// Every property other than type is collected here and written back unchanged on
		/// serialisation.
		/// </summary>
		[JsonExtensionData]
		public IDictionary<string, JToken> details { get; set; }
	}
}
