/*
 * Adapts an HttpListenerContext to the MySystem.Web context types so a handler can run against it.
 * The request side copies the headers, adds a gid header when the client sent none, and unescapes
 * the path, while other request values are read straight from the listener. The response side
 * keeps status, content type, cache policy and headers in memory and sends nothing until the first
 * unbuffered write or End, when SendHeaders copies them to the listener once. Every body write
 * goes through ResponseStream into WriteBody. The caller must call End after the handler so a
 * buffered reply is sent and the listener response closed.
 */
using MySystem.Web;
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;

namespace HttpServer.Domain
{
	// MySystem.Web context over an HttpListenerContext. The response is buffered until the handler
	// returns (headers may be added after the body); with BufferOutput = false it is streamed.
	internal class HttpListenerContextWrapper : HttpContextBase
	{
		public HttpListenerContextWrapper(string gid, HttpListenerContext context)
		{
			Request = new HttpListenerRequestWrapper(gid, context.Request);
			WrappedResponse = new HttpListenerResponseWrapper(context.Response);
		}

		public override HttpRequestBase Request { get; }

		public override HttpResponseBase Response => WrappedResponse;

		public HttpListenerResponseWrapper WrappedResponse { get; }
	}

	internal class HttpListenerRequestWrapper : HttpRequestBase
	{
		private HttpListenerRequest request;

		public HttpListenerRequestWrapper(string gid, HttpListenerRequest request)
		{
			this.request = request;
			Headers = new NameValueCollection(request.Headers);
			// A gid the client sent in Drarivan-Gid is kept; only a missing or empty one is
			// replaced by the server's gid.
			if (string.IsNullOrEmpty(Headers["Drarivan-Gid"]))
			{
				Headers["Drarivan-Gid"] = gid;
			}
			Path = Uri.UnescapeDataString(request.Url.AbsolutePath);
		}

		public override NameValueCollection QueryString => request.QueryString;

		public override string HttpMethod => request.HttpMethod;

		public override NameValueCollection Headers { get; }

		public override Stream InputStream => request.InputStream;

		public override string Path { get; }

		public override string PathInfo => Path;

		public override int ContentLength => (int)request.ContentLength64;

		public override Uri Url => request.Url;
	}

	internal class HttpListenerCachePolicy : HttpCachePolicyBase
	{
		private HttpCacheability? cacheability;

		private TimeSpan? maxAge;

		public override void SetCacheability(HttpCacheability cacheability) => this.cacheability = cacheability;

		public override void SetMaxAge(TimeSpan delta) => maxAge = delta;

		public string CacheControl
		{
			get
			{
				if (cacheability == null && maxAge == null)
				{
					return null;
				}
				if (cacheability == HttpCacheability.NoCache)
				{
					return "no-cache";
				}
				// Any other cacheability, or none with only a max-age set, yields private: Public
				// with 90 s gives "public, max-age=90", and a max-age of 1.5 s alone gives
				// "private, max-age=1" because the seconds are truncated.
				string value = cacheability == HttpCacheability.Public ? "public" : "private";
				return maxAge == null ? value : value + ", max-age=" + (long)maxAge.Value.TotalSeconds;
			}
		}
	}

	internal class HttpListenerResponseWrapper : HttpResponseBase
	{
		private HttpListenerResponse response;

		private MemoryStream buffer = new MemoryStream();

		private HttpListenerCachePolicy cache = new HttpListenerCachePolicy();

		/// <summary>
		/// Set by SendHeaders; after that, changes to status, headers and cache no longer reach the
		/// client and SetError does nothing.
		/// </summary>
		private bool headersSent;

		public HttpListenerResponseWrapper(HttpListenerResponse response)
		{
			this.response = response;
			OutputStream = new ResponseStream(this);
		}

		public override HttpCachePolicyBase Cache => cache;

		public override int StatusCode { get; set; } = 200;

		public override string StatusDescription { get; set; }

		public override string ContentType { get; set; }

		public override bool BufferOutput { get; set; } = true;

		public override NameValueCollection Headers { get; } = new NameValueCollection();

		public override Stream OutputStream { get; }

		public override void Write(string s)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(s);
			OutputStream.Write(bytes, 0, bytes.Length);
		}

		public override void AddHeader(string name, string value) => Headers.Add(name, value);

		public override void AppendHeader(string name, string value) => Headers.Add(name, value);

		/// <summary>
		/// Before headers are sent this replaces the status and drops any buffered body but keeps
		/// headers added so far; afterwards the client already has the status, so the call is
		/// ignored.
		/// </summary>
		public void SetError(int statusCode, string statusDescription)
		{
			if (!headersSent)
			{
				StatusCode = statusCode;
				StatusDescription = statusDescription;
				buffer.SetLength(0);
			}
		}

		/// <summary>
		/// In the buffered case the exact body size is known, so headers go out with that
		/// Content-Length, followed by the buffer; if streaming already began, only the close
		/// remains, which ends the response.
		/// </summary>
		public void End()
		{
			if (!headersSent)
			{
				SendHeaders(buffer.Length);
				buffer.WriteTo(response.OutputStream);
			}
			response.Close();
		}

		private void WriteBody(byte[] data, int offset, int count)
		{
			if (!headersSent && BufferOutput)
			{
				buffer.Write(data, offset, count);
				return;
			}
			// First unbuffered write: headers go out without a length, then any bytes buffered
			// before BufferOutput was turned off, so they stay ahead of this data.
			if (!headersSent)
			{
				SendHeaders(null);
				buffer.WriteTo(response.OutputStream);
			}
			response.OutputStream.Write(data, offset, count);
		}

		private void SendHeaders(long? contentLength)
		{
			headersSent = true;
			response.StatusCode = StatusCode;
			if (StatusDescription != null)
			{
				response.StatusDescription = StatusDescription;
			}
			if (ContentType != null)
			{
				response.ContentType = ContentType;
			}
			if (cache.CacheControl != null)
			{
				response.AddHeader("Cache-Control", cache.CacheControl);
			}
			foreach (string name in Headers.AllKeys)
			{
				foreach (string value in Headers.GetValues(name))
				{
					// An explicit Content-Length header is used only when streaming, since End's
					// buffer length takes precedence; the first value wins, and a non-numeric one
					// makes long.Parse throw FormatException.
					if (string.Equals(name, "Content-Length", StringComparison.OrdinalIgnoreCase))
					{
						contentLength = contentLength ?? long.Parse(value);
					}
					else if (string.Equals(name, "Content-Type", StringComparison.OrdinalIgnoreCase))
					{
						// Applied after the ContentType property, so a Content-Type header
						// overrides it, and with several values the last one is kept.
						response.ContentType = value;
					}
					else
					{
						response.AppendHeader(name, value);
					}
				}
			}
			if (contentLength != null)
			{
				response.ContentLength64 = contentLength.Value;
			}
			else
			{
				response.SendChunked = true;
			}
		}

		/// <summary>
		/// Write-only stream handed out as OutputStream; it only forwards writes to WriteBody, and
		/// Flush does nothing, so flushing does not force the headers out early.
		/// </summary>
		private class ResponseStream : Stream
		{
			private HttpListenerResponseWrapper owner;

			public ResponseStream(HttpListenerResponseWrapper owner)
			{
				this.owner = owner;
			}

			public override bool CanRead => false;

			public override bool CanSeek => false;

			public override bool CanWrite => true;

			public override long Length => throw new NotSupportedException();

			public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

			public override void Flush()
			{
			}

			public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();

			public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

			public override void SetLength(long value) => throw new NotSupportedException();

			public override void Write(byte[] buffer, int offset, int count) => owner.WriteBody(buffer, offset, count);
		}
	}
}
