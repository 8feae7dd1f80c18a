/*
 * Collects per-page statuses with an exact page count, starting with an empty list and a count of
 * zero.
 */
using System.Collections.Generic;

namespace Service.Domain
{
	public class PagesStatus
	{
		public List<PageStatus> Pages;

		public int ExactPageCount;

		public PagesStatus()
		{
			Pages = new List<PageStatus>();
			ExactPageCount = 0;
		}
	}
}
