/*
 * Declares a request handler contract, with a timeout callback, and a factory creating handlers.
 */
using MySystem.Web;

namespace HttpServer.Domain
{
    public interface IHttpHandlerBase
    {
        void ProcessRequest(HttpContextBase context);
        void OnExecutionTimeout();
    }
    public interface IHttpHandlerBaseFactory
    {
        IHttpHandlerBase CreateHttpHandler();
    }
}
