/*
 * Request shape for a page conversion call: PdfConversionConvertRequest wraps the fields in a data
 * property, and svgMaxImageSize is nullable so a caller can leave it unset.
 */
using System.Collections.Generic;

namespace MiveNia
{
	public class PdfConversionConvertRequestData
	{
		public string src { get; set; }
		public string destFormat { get; set; }
		public int pageNumber { get; set; }
		public string password { get; set; }
		public int size { get; set; }
		public string dest { get; set; }
		public List<WatermarkProperties> watermarks { get; set; }
		public int? svgMaxImageSize { get; set; }
	}

	public class PdfConversionConvertRequest
	{
		public PdfConversionConvertRequestData data { get; set; }
	}
}
