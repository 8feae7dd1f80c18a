namespace MySystem.Web;

public class HttpRequestBase
{
}
