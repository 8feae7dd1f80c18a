/*
 * Plain data holders for two requests: one carries a source string and a password to query
 * document attributes, and the other carries a source string, page number, output template,
 * password and an optional hint holding first and last integers. Each outer request class only
 * wraps its inner data object through a data property, so callers build the data object, assign
 * it, then read it back the same way. No member validates anything, and every setter stores the
 * value as given.
 */
namespace MiveNia
{
	/// <summary>
	/// 查询文档属性请求信息
	/// </summary>
	public class OfficeConversionDocumentAttributesRequestData
	{
		private string _src;
		private string _password;

		public OfficeConversionDocumentAttributesRequestData()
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

		public string password
		{
			get
			{
				return this._password;
			}
			set
			{
				this._password = value;
			}
		}
	}

	public class OfficeConversionDocumentAttributesRequest
	{
		/// <summary>
		/// Stays null after construction until data is assigned, so code that reads data.src must
		/// set data first or check it for null.
		/// </summary>
		private OfficeConversionDocumentAttributesRequestData _data;

		public OfficeConversionDocumentAttributesRequest()
		{
		}

		public OfficeConversionDocumentAttributesRequestData data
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

	/// <summary>
	/// Reached only through OfficeDataConversionConvertRequestData.hint; both bounds start at 0,
	/// and nothing checks that first does not exceed last.
	/// </summary>
	public class OfficeDataConversionConvertRequestHintData
	{
		private int _first;
		private int _last;

		public OfficeDataConversionConvertRequestHintData()
		{
		}

		public int first
		{
			get
			{
				return this._first;
			}
			set
			{
				this._first = value;
			}
		}

		public int last
		{
			get
			{
				return this._last;
			}
			set
			{
				this._last = value;
			}
		}
	}

	public class OfficeDataConversionConvertRequestData
	{
		private string _src;
		/// <summary>
		/// Defaults to 0 when never set, and any int, including a negative one, is accepted.
		/// </summary>
		private int _pageNumber;
		private string _outputTemplate;
		private string _password;
		/// <summary>
		/// Null unless a hint object is assigned, so code that reads hint.first must check hint for
		/// null first.
		/// </summary>
		private OfficeDataConversionConvertRequestHintData _hint;

		public OfficeDataConversionConvertRequestData()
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

		public int pageNumber
		{
			get
			{
				return this._pageNumber;
			}
			set
			{
				this._pageNumber = value;
			}
		}

		public string outputTemplate
		{
			get
			{
				return this._outputTemplate;
			}
			set
			{
				this._outputTemplate = value;
			}
		}

		public string password
		{
			get
			{
				return this._password;
			}
			set
			{
				this._password = value;
			}
		}

		public OfficeDataConversionConvertRequestHintData hint
		{
			get
			{
				return this._hint;
			}
			set
			{
				this._hint = value;
			}
		}
	}

	public class OfficeConversionConvertRequest
	{
		/// <summary>
		/// Follows the same wrapping as the attributes request and stays null until assigned.
		/// </summary>
		private OfficeDataConversionConvertRequestData _data;

		public OfficeConversionConvertRequest()
		{
		}

		public OfficeDataConversionConvertRequestData data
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
