/*
 * Runs one request: it rejects an overlong URL with 414, otherwise wraps the context and runs a
 * new handler from the factory under an execution timer, turns a handler exception into a 500
 * while that is still possible, and ends the response.
 */
using HttpServer.Infrastructure;
using System;
using System.Net;
using System.Threading;

namespace HttpServer.Domain
{
	public class HttpListenerHandler
	{
		private ILogger logger;

		private IHttpServerConfig config;

		private IHttpHandlerBaseFactory factory;

		public HttpListenerHandler(ILogger logger, IHttpServerConfig config, IHttpHandlerBaseFactory factory)
		{
			this.logger = logger;
			this.config = config;
			this.factory = factory;
		}

		public void ProcessRequest(string gid, HttpListenerContext listenerContext)
		{
			try
			{
				if (listenerContext.Request.RawUrl.Length > config.MaxUrlLength)
				{
					logger.Warning("[GID: {0}] URL length {1} exceeds maxUrlLength {2}", gid, listenerContext.Request.RawUrl.Length, config.MaxUrlLength);
					listenerContext.Response.StatusCode = 414;
					listenerContext.Response.StatusDescription = "Request-URI Too Long";
					listenerContext.Response.Close();
					return;
				}
				IHttpHandlerBase handler = factory.CreateHttpHandler();
				HttpListenerContextWrapper context = new HttpListenerContextWrapper(gid, listenerContext);
				// One-shot timer due after ExecutionTimeout seconds, never repeating; the long
				// product keeps, for example, 30 s as 30000 ms without int overflow. It fires on a
				// pool thread while the handler may still be running.
				using (new Timer(delegate (object state)
				{
					logger.Error("[GID: {0}] HTTP handler execution timeout ({1} s)", gid, config.ExecutionTimeout);
					handler.OnExecutionTimeout();
				}, null, config.ExecutionTimeout * 1000L, Timeout.Infinite))
				{
					try
					{
						handler.ProcessRequest(context);
					}
					catch (Exception ex)
					{
						logger.Error("[GID: {0}] HTTP handler exception: {1}", gid, ex.ToString());
						context.WrappedResponse.SetError(500, "Internal Server Error");
					}
				}
				// Outside the using block, so the timer is disposed before the reply is sent.
				context.WrappedResponse.End();
			}
			catch (HttpListenerException ex)
			{
				logger.Debug("[GID: {0}] HttpListenerResponse: {1}", gid, ex.Message);
			}
		}
	}
}
