namespace MySystem.Web;

public class HttpCachePolicyBase
{
}
