/*
 * Shapes a response whose data member holds feature toggles keyed by name, each on or off.
 */
using System.Collections.Generic;

namespace Service.Domain
{
	public class FeatureToggleResponseData
	{
		public Dictionary<string, bool> featureToggles { get; set; }
	}
	
	class FeatureToggleResponse
	{
		public FeatureToggleResponseData data { get; set; }
	}
}
