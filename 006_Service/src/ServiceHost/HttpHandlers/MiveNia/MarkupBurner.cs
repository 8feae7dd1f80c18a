/*
 * Markup burner status returned to clients: process ID, state, percent complete, error code, plus
 * untyped input and output.
 */
namespace ServiceHost.HttpHandlers.MiveNia
{
	public class MarkupBurner
	{
		public object input { get; set; }
		public string processId { get; set; }
		public string state { get; set; }
		public int percentComplete { get; set; }
		public string errorCode { get; set; }
		public object output { get; set; }
	}
}
