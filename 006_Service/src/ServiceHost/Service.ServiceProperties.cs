/// <summary>
/// Holds the proxy server's convert and text URLs as plain settable strings; both stay null until
/// set.
/// </summary>
public class ServiceProperties
{
	private string convertUrl;

	private string textUrl;

	public string proxyServerConvertUrl
	{
		get
		{
			return convertUrl;
		}
		set
		{
			convertUrl = value;
		}
	}

	public string proxyServerTextUrl
	{
		get
		{
			return textUrl;
		}
		set
		{
			textUrl = value;
		}
	}
}
