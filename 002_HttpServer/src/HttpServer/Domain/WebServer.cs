/*
 * Runs an HttpListener on a dedicated thread that accepts requests in a loop and hands each one to
 * the thread pool, where the RequestReceived event is raised with a per-request id. A counter
 * shared with the pool threads caps concurrent work: once it passes the limit given to Start, new
 * requests get 503 at once. Five WebServerCounter objects track queued, executing, rejected and
 * total requests plus pool wait time, and are logged at debug level for each accepted request.
 * Construct, then Start; Stop ends the loop and Dispose releases the listener.
 */
using HttpServer.Infrastructure;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Threading;

namespace HttpServer.Domain
{
	public class WebServer : IDisposable
	{
		private HttpListener listener;

		private bool isRunning;

		/// <summary>
		/// Counts requests admitted but not yet finished; changed only through Interlocked because
		/// the listener thread and pool threads update it concurrently.
		/// </summary>
		private int WorkerThreadsCount;

		private int maxWorkerThreads;

		/// <summary>
		/// Starts with a no-op handler, so raising the event does not depend on a subscriber being
		/// attached.
		/// </summary>
		public event WebServer.RequestReceivedEventHandler RequestReceived = delegate (object e, RequestReceivedEventArgs n)
		{
		};

		private List<string> prefixes;

		private Thread listenerThread;

		private ILogger logger;

		private WebServerCounter pcRequestsQueued;

		private WebServerCounter pcRequestsExecuting;

		private WebServerCounter pcRequestsRejected;

		private WebServerCounter pcRequestsTotal;

		private WebServerCounter pcRequestWaitTime;

		public WebServer(
			ILogger logger,
			List<string> prefixes)
		{
			// Each prefix is registered before Start; the list itself is kept only for the log
			// lines in Stop.
			listener = new HttpListener();
			foreach (string current in prefixes)
			{
				listener.Prefixes.Add(current);
			}
			this.prefixes = prefixes;
			this.logger = logger;
			pcRequestsQueued = new WebServerCounter();
			pcRequestsExecuting = new WebServerCounter();
			pcRequestsRejected = new WebServerCounter();
			pcRequestsTotal = new WebServerCounter();
			pcRequestWaitTime = new WebServerCounter();
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing && listener != null)
			{
				isRunning = false;
				((IDisposable)listener).Dispose();
				listener = null;
			}
		}

		/// <summary>
		/// The default of int.MaxValue leaves the concurrency limit effectively off.
		/// </summary>
		public void Start(int maxWorkerThreads = 2147483647)
		{
			try
			{
				this.maxWorkerThreads = maxWorkerThreads;
				isRunning = true;
				listener.Start();
				BeginProcessRequests();
			}
			catch (Exception e)
			{
				logger.Error("WebServer.Start, exception: {0}", new object[]
				{
					e.ToString()
				});
				throw;
			}
		}

		public void Stop()
		{
			// Clearing the flag and stopping the listener makes the blocked GetContext fail, so
			// the loop's catch runs, the condition is re-checked and the thread exits.
			isRunning = false;
			listener.Stop();
			if (listenerThread != null)
			{
				// Waits up to 2 seconds; on timeout the thread is only logged and released, not
				// aborted.
				if (!listenerThread.Join(2000))
				{
					logger.Warning("WebServer.Stop, Timeout on joining the HTTP listener thread", Array.Empty<object>());
				}
				listenerThread = null;
			}
			foreach (string current in prefixes)
			{
				logger.Info("WebServer.Stop, HTTP listener has been stopped: {0}", new object[]
				{
					current
				});
			}
		}

		private void BeginProcessRequests()
		{
			listenerThread = new Thread(delegate (object webServerObject)
			{
				// The server arrives as the thread start argument passed by Start(this) below.
				WebServer webServer = webServerObject as WebServer;
				while (webServer.isRunning && webServer.listener.IsListening)
				{
					try
					{
						HttpListenerContext context = webServer.listener.GetContext();
						string contextGid = GenerateContextGid(context);
						// Incrementing first and undoing on rejection keeps check and reservation
						// atomic: with a limit of 2 and two in flight, the third increment returns
						// 3 > 2, is decremented back to 2, and that request gets 503.
						if (Interlocked.Increment(ref WorkerThreadsCount) > maxWorkerThreads)
						{
							logger.Error("maxWorkerThreads limit {0} has been exceeded", new object[]
							{
								maxWorkerThreads
							});
							Interlocked.Decrement(ref WorkerThreadsCount);
							pcRequestsRejected.Increment();
							context.Response.StatusCode = 503;
							context.Response.StatusDescription = "Service Unavailable";
							context.Response.Close();
						}
						else
						{
							// Measures the time from queuing until a pool thread picks the item
							// up.
							Stopwatch swThreadPoolQueue = new Stopwatch();
							swThreadPoolQueue.Start();
							ThreadPool.QueueUserWorkItem(delegate (object contextObject)
							{
								try
								{
									swThreadPoolQueue.Stop();
									// Overwritten per request, so this counter holds only the
									// latest wait, not an average.
									pcRequestWaitTime.RawValue = swThreadPoolQueue.ElapsedMilliseconds;
									pcRequestsQueued.Decrement();
									pcRequestsExecuting.Increment();
									webServer.OnRequestReceived(contextGid, contextObject as HttpListenerContext);
								}
								finally
								{
									// Runs even if the handler throws, so the reserved slot is
									// always released.
									Interlocked.Decrement(ref WorkerThreadsCount);
									pcRequestsExecuting.Decrement();
									pcRequestsTotal.Increment();
								}
							}, context);
							pcRequestsQueued.Increment();
							LogWebServerStatus(contextGid);
						}
					}
					catch (HttpListenerException ex)
					{
						logger.Debug("HttpListener.GetContext: {0}", new object[]
						{
							ex.ToString()
						});
					}
					catch (Exception exception)
					{
						logger.Error("WebServer.BeginProcessRequests, exception: {0}", new object[]
						{
							exception.ToString()
						});
					}
				}
			});
			listenerThread.Start(this);
		}

		private static string CreateGid()
		{
			// 16 random bytes encode to 24 Base64 characters ending in "=="; keeping 22 drops the
			// padding.
			byte[] array = new byte[16];
			new Random().NextBytes(array);
			return Convert.ToBase64String(array).Substring(0, 22);
		}

		private string GenerateContextGid(HttpListenerContext context)
		{
			// A non-empty id sent in this request header is reused as the request's id; otherwise
			// a new one is created.
			string text = context.Request.Headers.Get("Drarivan-Gid");
			if (string.IsNullOrEmpty(text))
			{
				text = CreateGid();
			}
			return text;
		}

		private void LogWebServerStatus(string contextGid)
		{
			long rawValue = pcRequestsQueued.RawValue;
			long rawValue2 = pcRequestsExecuting.RawValue;
			long rawValue3 = pcRequestsRejected.RawValue;
			long rawValue4 = pcRequestsTotal.RawValue;
			long rawValue5 = pcRequestWaitTime.RawValue;
			// Gives the counts of worker and I/O completion threads still free in the pool.
			ThreadPool.GetAvailableThreads(out int num, out int num2);
			logger.Debug("WEB SERVER STATUS [GID: {0}]: Queued: {1}, Executing: {2}, Rejected: {3}, Total: {4}, WaitTime: {5}, Thread pool, available threads: ({6}/{7})", new object[]
			{
				contextGid,
				rawValue,
				rawValue2,
				rawValue3,
				rawValue4,
				rawValue5,
				num,
				num2
			});
		}

		private void OnRequestReceived(string contextGid, HttpListenerContext context)
		{
			if (RequestReceived != null)
			{
				// Subscriber exceptions are logged and swallowed here, so they never reach the
				// pool thread.
				try
				{
					RequestReceived(this, new RequestReceivedEventArgs(contextGid, context));
				}
				catch (Exception ex)
				{
					logger.Error("RequestReceived handler exception: {0}", new object[]
					{
						ex.ToString()
					});
				}
				return;
			}
			logger.Error("RequestReceived handler is not registered", Array.Empty<object>());
			context.Response.StatusCode = 502;
			context.Response.StatusDescription = "Bad Gateway";
			context.Response.Close();
		}

		public delegate void RequestReceivedEventHandler(object sender, RequestReceivedEventArgs e);
	}
}
