/*
 * Adapts the ApiV1 handler to the IHttpHandlerBase interface the server expects, passing on both
 * the request and the timeout notice. One shared factory instance hands out a new wrapper, with
 * its own ApiV1, on every CreateHttpHandler call.
 */
using HttpServer.Domain;
using MySystem.Web;

namespace HttpServerHost.Domain
{
    public class PccHttpHandlerWrapper : IHttpHandlerBase
    {
        ApiV1 apiHandler;


        public PccHttpHandlerWrapper()
        {
            // Each wrapper builds its own ApiV1 and never shares it.
            apiHandler = new ApiV1();
        }

        #region IHttpHandlerBase

        public void ProcessRequest(HttpContextBase context)
        {
            apiHandler.ProcessRequest(context);
        }
        public void OnExecutionTimeout()
        {
            apiHandler.OnExecutionTimeout();
        }

        #endregion
    }
    public class PccHttpHandlerWrapperFactory : IHttpHandlerBaseFactory
    {
        static PccHttpHandlerWrapperFactory factory;

        public static PccHttpHandlerWrapperFactory Instance
        {
            get
            {
                // The factory is created lazily on first access and reused after that.
                if (factory == null)
                {
                    factory = new PccHttpHandlerWrapperFactory();
                }

                return factory;
            }
        }

        #region IHttpHandlerBaseFactory
        public IHttpHandlerBase CreateHttpHandler()
        {
            return new PccHttpHandlerWrapper();
        }

        #endregion
    }
}
