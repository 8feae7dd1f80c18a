/*
 * Groups metric summaries under a start and end time, both kept as strings.
 */
using System.Collections.Generic;

namespace Service.Domain
{  
	public class Metrics
	{
		public string startTime { get; set; }
		public string endTime { get; set; }
		public List<Metric> metrics { get; set; }
	}
}
