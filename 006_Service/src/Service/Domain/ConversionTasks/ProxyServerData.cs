/*
 * Holds mutable status for one conversion task: whether its Enterprise3 thread has ended, and
 * whether it ended without error, the page count once known, and a session id. The constructor
 * starts every value unset.
 */
namespace Service.Domain.ConversionTasks
{
	public class ProxyServerData
	{
		private bool threadHasEnded;

		/// <summary>
		/// Starts false like threadHasEnded, so a thread that has not ended never reads as having
		/// ended without error.
		/// </summary>
		private bool threadHasEndedWithoutError;

		private bool actualPageCountIsKnown;

		private int actualPageCount;

		private string privateSessionId;

		public bool Enterprise3ThreadHasEnded
		{
			get
			{
				return threadHasEnded;
			}
			set
			{
				threadHasEnded = value;
			}
		}

		public bool Enterprise3ThreadHasEndedWithoutError
		{
			get
			{
				return threadHasEndedWithoutError;
			}
			set
			{
				threadHasEndedWithoutError = value;
			}
		}

		public bool ActualPageCountIsKnown
		{
			get
			{
				return actualPageCountIsKnown;
			}
			set
			{
				actualPageCountIsKnown = value;
			}
		}

		public int ActualPageCount
		{
			get
			{
				return actualPageCount;
			}
			set
			{
				actualPageCount = value;
			}
		}

		public string PrivateSessionId
		{
			get
			{
				return privateSessionId;
			}
			set
			{
				privateSessionId = value;
			}
		}

		public ProxyServerData()
		{
			Enterprise3ThreadHasEnded = false;
			Enterprise3ThreadHasEndedWithoutError = false;
			ActualPageCountIsKnown = false;
			// -1 lies outside the range of real page counts and pairs with ActualPageCountIsKnown
			// being false.
			ActualPageCount = -1;
			// Empty rather than null, so reading PrivateSessionId before it is set does not yield
			// null.
			PrivateSessionId = string.Empty;
		}
	}
}
