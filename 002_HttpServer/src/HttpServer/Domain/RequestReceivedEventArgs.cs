/*
 * Carries one accepted HttpListenerContext and its gid as event data; both are set once in the
 * constructor.
 */
using System;
using System.Net;

namespace HttpServer.Domain
{
	public class RequestReceivedEventArgs : EventArgs
	{
		public RequestReceivedEventArgs(string gid, HttpListenerContext context)
		{
			Gid = gid;
			Context = context;
		}

		public string Gid { get; private set; }

		public HttpListenerContext Context { get; private set; }
	}
}
