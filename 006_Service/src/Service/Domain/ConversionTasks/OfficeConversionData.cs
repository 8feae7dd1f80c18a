/*
 * Holds a page number and file name; the page number starts at -1.
 */
namespace Service.Domain.ConversionTasks
{
	public class OfficeConversionData
	{
		public OfficeConversionData()
		{
			PageNumber = -1;
		}
		public int PageNumber { get; set; }
		public string FileName { get; set; }
	}
}
