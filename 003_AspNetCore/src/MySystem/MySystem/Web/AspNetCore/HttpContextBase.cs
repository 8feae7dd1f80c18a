namespace MySystem.Web;

public abstract class HttpContextBase
{
}
