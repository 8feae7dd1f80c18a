using System.Threading;

namespace HttpServer.Domain
{
	// Stands in for the performance counter of the Windows build: a thread-safe raw value.
	public class WebServerCounter
	{
		private long rawValue;

		public long RawValue
		{
			get { return Interlocked.Read(ref rawValue); }
			set { Interlocked.Exchange(ref rawValue, value); }
		}

		public long Increment()
		{
			return Interlocked.Increment(ref rawValue);
		}

		public long Decrement()
		{
			return Interlocked.Decrement(ref rawValue);
		}
	}
}
