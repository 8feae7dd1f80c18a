/*
 * Plain data holders for the replies to the two requests. The attributes reply carries the source
 * string and a page count, and the convert reply carries an output file string. Each outer
 * response only wraps its data object, which stays null until assigned.
 */
namespace MiveNia
{
	/// <summary>
	/// 查询文档属性返回信息
	/// </summary>
	public class OfficeConversionDocumentAttributesResponseData
	{
		private string _src;
		/// <summary>
		/// Starts at 0, so a reply whose pageCount was never filled in reads the same as a document
		/// with zero pages.
		/// </summary>
		private int _pageCount;

		public OfficeConversionDocumentAttributesResponseData()
		{
		}

		public string src
		{
			get
			{
				return this._src;
			}
			set
			{
				this._src = value;
			}
		}

		public int pageCount
		{
			get
			{
				return this._pageCount;
			}
			set
			{
				this._pageCount = value;
			}
		}
	}

	public class OfficeConversionDocumentAttributesResponse
	{
		private OfficeConversionDocumentAttributesResponseData _data;

		public OfficeConversionDocumentAttributesResponse()
		{
		}

		public OfficeConversionDocumentAttributesResponseData data
		{
			get
			{
				return this._data;
			}
			set
			{
				this._data = value;
			}
		}
	}

	public class OfficeDataConversionConvertResponseData
	{
		/// <summary>
		/// Null until set, and nothing here checks that it names an existing file.
		/// </summary>
		private string _outputFile;

		public OfficeDataConversionConvertResponseData()
		{
		}

		public string outputFile
		{
			get
			{
				return this._outputFile;
			}
			set
			{
				this._outputFile = value;
			}
		}
	}

	public class OfficeConversionConvertResponse
	{
		private OfficeDataConversionConvertResponseData _data;

		public OfficeConversionConvertResponse()
		{
		}

		public OfficeDataConversionConvertResponseData data
		{
			get
			{
				return this._data;
			}
			set
			{
				this._data = value;
			}
		}
	}
}
