/*
 * Handler contract: ProcessRequest serves one request's context, and IsReusable reports whether an
 * instance may serve more.
 */
namespace MySystem.Web;

public interface IHttpHandler
{
    void ProcessRequest(HttpContextBase context);

    bool IsReusable { get; }
}
