/*
 * Abstract context whose derived classes must supply the request and response objects.
 */
namespace MySystem.Web;

public abstract class HttpContextBase
{
    public abstract HttpRequestBase Request { get; }

    public abstract HttpResponseBase Response { get; }
}
