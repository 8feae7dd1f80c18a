/*
 * Carries the page count published by the page count request tasks.
 */
using Newtonsoft.Json;
using MiveNia;

namespace Service.Domain.ConversionTasks
{
	class PageCountRequestData
	{
		public int PageCount { get; set; }
	}
}
