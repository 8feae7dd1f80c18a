/*
 * Records one page number and its outcome. The parameterless form gives page -1 and an unknown
 * result, and ToString formats both as text.
 */
namespace Service.Domain
{
	public class PageStatus
	{
		public enum State
		{
			unknown,
			done,
			failed
		}

		public int Page;

		public State Result = State.unknown;

		public PageStatus(int page, State result)
		{
			Page = page;
			Result = result;
		}

		public PageStatus()
		{
			Page = -1;
			Result = State.unknown;
		}

		public override string ToString()
		{
			return string.Format("page: {0} result: {1}", Page, Result);
		}
	}
}
