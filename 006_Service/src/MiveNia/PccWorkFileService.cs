/*
 * Talks to the work file service: status, creation, download with an optional range, expiration
 * extension, content availability and info. Creation and download go through the injected
 * IServiceHttpRequest, using the service configuration cached under "Workfile". Status and the
 * three private JSON endpoints use this class's own chain. In that chain, GetResponseString turns
 * a string or a missing body into a stream, GetResponseStream retries refused or reset
 * connections, and IssueRequest_Internal sends one HttpWebRequest to WorkFileServicerUri. Each
 * call except status converts an absolute stop time into remaining milliseconds and throws
 * TimeoutException without sending when none is left.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using CommonCode;
using Newtonsoft.Json;
using Ninject;
using NLog;
using Service.Domain;
using ServiceHost.HttpHandlers.MiveNia;

namespace MiveNia
{
	internal class PccWorkFileService : IPccWorkFileService
	{
		private static Logger logger = LogManager.GetCurrentClassLogger();

		#region Member Variable Declarations

		private readonly IApplicationConfig applicationConfig;
		private IServiceHttpRequest serviceRequest;
		private const string ServiceName = "Workfile";

		#endregion

		#region Construction/Disposal/Initialization

		public PccWorkFileService(IApplicationConfig applicationConfig, IServiceHttpRequest serviceRequest)
		{
			this.applicationConfig = applicationConfig;
			this.serviceRequest = serviceRequest;
		}

		#endregion

		#region Internal HTTP Request Methods

		/// <summary>
		/// No-body overload: the (Stream)null cast selects the stream overload, so
		/// IssueRequest_Internal writes no request body.
		/// </summary>
		private string GetResponseString(
			string uriString,
			string httpMethod,
			int timeoutMilliseconds = 0,
			bool retryOnFailedConnection = true,
			BufferingMode bufferingMode = BufferingMode.All)
		{
			return GetResponseString(uriString, httpMethod, (Stream)null, string.Empty, timeoutMilliseconds, retryOnFailedConnection, bufferingMode);
		}

		/// <summary>
		/// Writes requestBody as UTF-8 without a byte order mark into a memory stream, rewinds it
		/// and sends it. The send stays inside the writer's using block because disposing the
		/// writer also closes that stream.
		/// </summary>
		private string GetResponseString(
			string uriString,
			string httpMethod,
			string requestBody,
			string contentType,
			int timeoutMilliseconds = 0,
			bool retryOnFailedConnection = true,
			BufferingMode bufferingMode = BufferingMode.All)
		{
			string requestJsonString = string.Empty;
			using (Stream requestStream = new MemoryStream())
			{
				using (StreamWriter streamWriter = new StreamWriter(requestStream, new UTF8Encoding(false)))
				{
					streamWriter.Write(requestBody);
					streamWriter.Flush();
					requestStream.Seek(0, SeekOrigin.Begin);
					requestJsonString = GetResponseString(uriString, httpMethod, requestStream, contentType, timeoutMilliseconds, retryOnFailedConnection, bufferingMode);
				}
			}

			return requestJsonString;
		}

		/// <summary>
		/// Reads the entire response as UTF-8 text and logs it. The range passed down is a new
		/// RangeHeaderValue with no ranges, so no Range header is added on this path. Disposing the
		/// reader disposes the response stream, which in streaming mode is what releases the
		/// connection.
		/// </summary>
		private string GetResponseString(
			string uriString,
			string httpMethod,
			Stream requestBody,
			string contentType,
			int timeoutMilliseconds = 0,
			bool retryOnFailedConnection = true,
			BufferingMode bufferingMode = BufferingMode.All)
		{
			RangeHeaderValue rangeHeader = new RangeHeaderValue();

			string responseJsonString = string.Empty;
			HttpStatusCode responseCode = HttpStatusCode.OK;
			IDictionary<string, string> responseHeaders = null;
			using (StreamReader streamReader = new StreamReader(GetResponseStream(uriString, httpMethod, requestBody, contentType, rangeHeader, out responseCode, out responseHeaders, timeoutMilliseconds, retryOnFailedConnection, bufferingMode), new UTF8Encoding(false)))
			{
				responseJsonString = streamReader.ReadToEnd();
				logger.EndRequest(responseJsonString, true);
			}

			return responseJsonString;
		}

		/// <summary>
		/// Retry wrapper around IssueRequest_Internal. Status code starts as InternalServerError
		/// and headers as null until an attempt succeeds. Only a SocketException directly inside a
		/// WebException or IOException is examined, and only when retryOnFailedConnection is true;
		/// anything else is rethrown at once.
		/// </summary>
		private Stream GetResponseStream(
			string uriString,
			string httpMethod,
			Stream requestBody,
			string contentType,
			RangeHeaderValue range,
			out HttpStatusCode statusCode,
			out IDictionary<string, string> headers,
			int timeoutMilliseconds = 0,
			bool retryOnFailedConnection = true,
			BufferingMode bufferingMode = BufferingMode.All)
		{
			Stream streamResponse = null;
			statusCode = HttpStatusCode.InternalServerError;
			headers = null;

			bool retryRequest = true;
			Stopwatch sw = new Stopwatch();
			sw.Start();
			while (retryRequest)
			{
				try
				{
					retryRequest = false;
					streamResponse = IssueRequest_Internal(uriString, httpMethod, requestBody, contentType, range, timeoutMilliseconds, bufferingMode, out statusCode, out headers);

				}
				catch (Exception exc)
				{
					if (exc is WebException || exc is IOException)
					{
						var innerException = exc.InnerException as System.Net.Sockets.SocketException;
						if (retryOnFailedConnection && innerException != null)
						{
							// Connection refused
							if ( innerException.ErrorCode == 10061
								// Connection was forcefully closed remotely
								|| innerException.ErrorCode == 10054)
							{
								// Retries every 300 ms until the time since the first attempt
								// passes InternalOperationTimeout, then rethrows the last error.
								if (sw.ElapsedMilliseconds > applicationConfig.InternalOperationTimeout)
								{
									throw;
								}
								else
								{
                                    Thread.Sleep(300);
                                    retryRequest = true;
									continue;
								}
							}
							throw;
						}
						throw;
					}
					throw;
				}
			}
			return streamResponse;
		}

		/// <summary>
		/// Sends one request and returns the response body as a stream, along with its status code
		/// and a copy of its headers. HttpWebRequest throws WebException for error status codes, so
		/// statusCode is only set from responses that did not throw.
		/// </summary>
		private Stream IssueRequest_Internal(
			string uriString,
			string httpMethod,
			Stream requestBody,
			string contentType,
			RangeHeaderValue range,
			int timeoutMilliseconds,
			BufferingMode bufferingMode,
			out HttpStatusCode statusCode,
			out IDictionary<string, string> headers)
		{
			HttpWebRequest request = null;
			Stream responseStream = null;
			headers = null;

			Uri rawUri = new Uri(applicationConfig.WorkFileServicerUri + uriString);

			// AbsolutePath leaves the query string out of the logged path.
			var relativePath = rawUri.AbsolutePath;

			logger.BeginRequest(httpMethod, relativePath, rawUri.Port, "WFS");


			request = (HttpWebRequest)WebRequest.Create(rawUri);
			request.ServicePoint.BindIPEndPointDelegate = Service.Infrastructure.RequestUtil.OnlyAllowIPv4Connections;
			request.Method = httpMethod;
			request.KeepAlive = false;
			//APXCOR-4222 - disable keep-alive when requesting ranges to improve performance when dealing with very large files
			if ((bufferingMode & BufferingMode.Write) == 0)
			{
				//Allow streaming
				request.AllowWriteStreamBuffering = false;
				request.SendChunked = true;
			}
			if (!String.IsNullOrEmpty(contentType))
			{
				request.ContentType = contentType;
			}


			// A range item with a start maps to AddRange(from, to), or to AddRange(from) when it
			// has no end.
			foreach (var rangeItem in range.Ranges)
			{
				if (rangeItem.From.HasValue)
				{
					if (rangeItem.To.HasValue)
					{
						request.AddRange(rangeItem.From.Value, rangeItem.To.Value);
					}
					else
					{
						request.AddRange(rangeItem.From.Value);
					}
				}
				else if (rangeItem.To.HasValue)
				{
					request.AddRange(rangeItem.To.Value);
				}
			}

			request.Headers.Add(string.Format("Drarivan-Gid:{0}", NlogExtensions.GetGid()));
			request.Headers.Add(string.Format("Drarivan-Parent-Name:{0}", drarivanName));
			request.Headers.Add(string.Format("Drarivan-Parent-Pid:{0}", drarivanPid));
			request.Headers.Add(string.Format("Drarivan-Parent-Taskid:{0}", NlogExtensions.GetTaskId()));

			// Zero keeps HttpWebRequest's default timeout.
			if (timeoutMilliseconds > 0)
			{
				request.Timeout = timeoutMilliseconds;
			}

			// The body is copied from its current position to its end, which is why the string
			// overload rewinds its memory stream first.
			if (requestBody != null)
			{
				using (Stream requestStream = request.GetRequestStream())
				{
					requestBody.CopyTo(requestStream);
					requestStream.Close();
				}
			}

			// Without the Read flag, the live response stream is returned and the response is not
			// disposed here, so the caller must dispose the stream to free the connection.
			if ((bufferingMode & BufferingMode.Read) == 0)
			{
				//Streaming
				var response = request.GetResponse() as HttpWebResponse;
				headers = CopyHeadersToDictionary(response.Headers);
				responseStream = response.GetResponseStream();
				statusCode = response.StatusCode;
			}
			else
			{
				//Not streaming, copy the result into a memory stream to close the connection ASAP
				using (var response = request.GetResponse() as HttpWebResponse)
				{
					headers = CopyHeadersToDictionary(response.Headers);
					var underlyingStream = response.GetResponseStream();
					statusCode = response.StatusCode;
					responseStream = new MemoryStream();
					underlyingStream.CopyTo(responseStream);
					responseStream.Seek(0, SeekOrigin.Begin);
					response.Close();
				}
			}
			return responseStream;
		}

		#endregion

		#region IPccWorkFileService Implementations

		/// <summary>
		/// GET on the info path with a 5000 ms timeout, retry on refused connections turned off,
		/// and full buffering.
		/// </summary>
		public string RequestServerStatus()
		{
			using (IStatisticsTimer timer = PccHandler.Kernel.Get<IStatisticsTimer>())
			{
				timer.Begin("Time|WorkFileService|Status");

				return GetResponseString("/Service/Current/Info", "GET", 5000, false, BufferingMode.All);
			}
		}

		/// <summary>
		/// Builds the query string from whichever options are set and posts contents as an octet
		/// stream through IServiceHttpRequest, returning its CachedHttpResponse. For example,
		/// extension "pdf", minSecondsAvailable 60 and serverCaching "other" give
		/// ...WorkFile?FileExtension=pdf&amp;MinSecondsAvailable=60&amp;ServerCaching=full.
		/// </summary>
		public CachedHttpResponse CreateWorkFile(string extension, Stream contents, string serverCaching, long stopTime, int minSecondsAvailable = 0)
		{
			using (IStatisticsTimer timer = PccHandler.Kernel.Get<IStatisticsTimer>())
			{
				timer.Begin("Time|WorkFileService|CreateWorkfile");

				string uriString = "/PCCIS/V1/WorkFile";
				string contentType = "application/octet-stream";

				string parameters = string.Empty;
				if (!string.IsNullOrEmpty(extension))
				{
					// Each parameter gets a leading & only when one is already present; values are
					// appended as given.
					parameters += (string.IsNullOrEmpty(parameters) ? "" : "&") + "FileExtension=" + extension;
				}
				if (minSecondsAvailable > 0)
				{
					parameters += (string.IsNullOrEmpty(parameters) ? "" : "&") + "MinSecondsAvailable=" + minSecondsAvailable;
				}
				if (!string.IsNullOrEmpty(serverCaching))
				{
					string cachingValue = string.Empty;
					// Any value other than "none" is sent as full; a null or empty serverCaching
					// leaves the parameter out.
					switch (serverCaching)
					{
						case "full":
							cachingValue = "full"; //WorkFileService.hpp enum: FULL_CACHING;
							break;
						case "none":
							cachingValue = "none"; //WorkFileService.hpp enum: NO_CACHING;
							break;
						default:
							cachingValue = "full"; //WorkFileService.hpp enum: FULL_CACHING;
							break;
					}
					parameters += (string.IsNullOrEmpty(parameters) ? "" : "&") + "ServerCaching=" + cachingValue;
				}
				// The ? is added only when at least one parameter was set.
				uriString += (string.IsNullOrEmpty(parameters) ? "" : "?" + parameters);

				DateTime now = DateTime.UtcNow;
				int millisecondsRemaining = (int)(stopTime - (long)(now - new DateTime(2013, 1, 1)).TotalMilliseconds);
				if (millisecondsRemaining > 0)
				{
					var serviceInfo = PccHandler.ServiceConfigurationsCache.GetServiceConfiguration(ServiceName);
					// The absolute stopTime, not the remaining milliseconds, is passed on.
					return serviceRequest.IssueRequestWithStream(serviceInfo, "POST", uriString, contents, contentType, stopTime, null, null);
				}
				else
				{
					throw new TimeoutException("WorkFile Service request to create file has exceeded time limit");
				}
			}
		}

		public IStreamedHttpResponse GetWorkFile(string workfileId, long stopTime, out string extension)
		{
			// Whole-file download: a null range means no Range header is sent.
			return GetPartialWorkFile(workfileId, stopTime, null, out extension);
		}

		/// <summary>
		/// Downloads a work file as a stream through IServiceHttpRequest. A non-empty range is
		/// forwarded as a raw Range header, and the extension is taken from the response's
		/// Content-Disposition header.
		/// </summary>
		public IStreamedHttpResponse GetPartialWorkFile(string workfileId, long stopTime, string range, out string extension)
		{
			using (IStatisticsTimer timer = PccHandler.Kernel.Get<IStatisticsTimer>())
			{
				timer.Begin("Time|WorkFileService|GetWorkfile");

				string uriString = string.Format("/PCCIS/V1/WorkFile/{0}", workfileId);

				IStreamedHttpResponse response;

				// Despite its name, this holds the milliseconds elapsed since the epoch; the check
				// below takes stopTime minus that value, cast to int.
				long millisecondsRemaining = (long)(DateTime.UtcNow - new DateTime(2013, 1, 1)).TotalMilliseconds;

				if ((int)(stopTime - millisecondsRemaining) > 0)
				{
					var serviceInfo = PccHandler.ServiceConfigurationsCache.GetServiceConfiguration(ServiceName);
					NameValueCollection headerCollection = new NameValueCollection();
					if (!string.IsNullOrEmpty(range))
					{
						headerCollection.Add("Range", range);
					}
					response = serviceRequest.IssueRequestForStream(serviceInfo, "GET", uriString, headerCollection, string.Empty, stopTime, null, null);
					// Logs the end of the request with no body text, since the body stays unread
					// in the returned stream.
					logger.EndRequest(null, true);
				}
				else
				{
					throw new TimeoutException("WorkFile Service request to get file has exceeded time limit for fileId " + workfileId);
				}

				// Takes the text after the last dot of the first filename part, up to a closing
				// quote. For example, attachment; filename="report.final.pdf" gives pdf, while a
				// filename with no dot or a missing header gives an empty extension.
				extension = string.Empty;
				string contentDisposition = response.Headers["Content-Disposition"];
				if (!string.IsNullOrEmpty(contentDisposition))
				{
					string[] dispositions = contentDisposition.Split(';');
					foreach (string disposition in dispositions)
					{
						string dispositionTrimmed = disposition.Trim();
						if (dispositionTrimmed.StartsWith("filename", StringComparison.InvariantCultureIgnoreCase))
						{
							for (int i = dispositionTrimmed.LastIndexOf(".") < 0 ? dispositionTrimmed.Length : dispositionTrimmed.LastIndexOf(".") + 1; i < dispositionTrimmed.Length; i++)
							{
								if (dispositionTrimmed[i] == '"')
								{
									break;
								}
								extension += dispositionTrimmed[i];
							}
							break;
						}
					}
				}

				return response;
			}
		}

		/// <summary>
		/// Posts a JSON body with the work file ID and minimum seconds to the private extend
		/// endpoint through GetResponseString, so refused connections are retried, and returns the
		/// raw response text.
		/// </summary>
		public string ExtendWorkFile(string workfileId, int minimumSecondsAvailable, long stopTime)
		{
			using (IStatisticsTimer timer = PccHandler.Kernel.Get<IStatisticsTimer>())
			{
				timer.Begin("Time|WorkFileService|ExtendWorkFile");

				string uriString = "/Private/extendExpirationDateTime";
				string responseString = null;
				string contentType = "application/json;charset=utf-8";

				DateTime now = DateTime.UtcNow;
				// The request body is built before the deadline check, but nothing is sent when no
				// time is left.
				int millisecondsRemaining = (int)(stopTime - (long)(now - new DateTime(2013, 1, 1)).TotalMilliseconds);

				WorkFileServiceExtendExpirationRequest request = new WorkFileServiceExtendExpirationRequest();
				request.data = new WorkFileServiceExtendExpirationRequestData();
				request.data.workfileId = workfileId;
				request.data.minimumSecondsAvailable = minimumSecondsAvailable;
				string jsonString = JsonConvert.SerializeObject(request);

				if (millisecondsRemaining > 0)
				{
					responseString = GetResponseString(uriString, "POST", jsonString, contentType, millisecondsRemaining);
				}
				else
				{
					throw new TimeoutException("WorkFile Service request to extend expiration has exceeded time limit for fileId " + workfileId);
				}

				return responseString;
			}
		}

		/// <summary>
		/// Same request shape and flow as ExtendWorkFile, aimed at the private endpoint that makes
		/// the contents available.
		/// </summary>
		public string MakeWorkFileContentsAvailable(string workfileId, int minimumSecondsAvailable, long stopTime)
		{
			using (IStatisticsTimer timer = PccHandler.Kernel.Get<IStatisticsTimer>())
			{
				timer.Begin("Time|WorkFileService|MakeWorkFileContentsAvailable");

				string uriString = "/Private/makeWorkFileContentsAvailable";
				string responseString = null;
				string contentType = "application/json;charset=utf-8";

				DateTime now = DateTime.UtcNow;
				int millisecondsRemaining = (int)(stopTime - (long)(now - new DateTime(2013, 1, 1)).TotalMilliseconds);

				WorkFileServiceMakeWorkFileContentsAvailableRequest request = new WorkFileServiceMakeWorkFileContentsAvailableRequest();
				request.data = new WorkFileServiceMakeWorkFileContentsAvailableRequestData();
				request.data.workfileId = workfileId;
				request.data.minimumSecondsAvailable = minimumSecondsAvailable;
				string jsonString = JsonConvert.SerializeObject(request);

				if (millisecondsRemaining > 0)
				{
					responseString = GetResponseString(uriString, "POST", jsonString, contentType, millisecondsRemaining);
				}
				else
				{
					throw new TimeoutException("WorkFile Service request to make work file contents available has exceeded time limit for fileId " + workfileId);
				}

				return responseString;
			}
		}

		/// <summary>
		/// Sends only the work file ID to the private info endpoint and returns the raw JSON
		/// response text.
		/// </summary>
		public string GetWorkFileInfo(string workfileId, long stopTime)
		{
			using (IStatisticsTimer timer = PccHandler.Kernel.Get<IStatisticsTimer>())
			{
				timer.Begin("Time|WorkFileService|GetWorkFileInfo");

				string uriString = "/Private/getWorkFileInfo";
				string responseString = null;
				string contentType = "application/json;charset=utf-8";

				DateTime now = DateTime.UtcNow;
				int millisecondsRemaining = (int)(stopTime - (long)(now - new DateTime(2013, 1, 1)).TotalMilliseconds);

				WorkFileServiceGetWorkFileInfoRequest request = new WorkFileServiceGetWorkFileInfoRequest();
				request.data = new WorkFileServiceGetWorkFileInfoRequestData();
				request.data.workfileId = workfileId;
				string jsonString = JsonConvert.SerializeObject(request);

				if (millisecondsRemaining > 0)
				{
					responseString = GetResponseString(uriString, "POST", jsonString, contentType, millisecondsRemaining);
				}
				else
				{
					throw new TimeoutException("WorkFile Service request to get work file info has exceeded time limit for fileId " + workfileId);
				}

				return responseString;
			}
		}

		#endregion

		#region APXCOR-8852
		/// <summary>
		/// Sent as the Drarivan-Parent-Name header; drarivanPid below is read once, when the
		/// instance is created.
		/// </summary>
		private string drarivanName = "PCCIS";
		private int drarivanPid = System.Diagnostics.Process.GetCurrentProcess().Id;

		/// <summary>
		/// Copies each header name with the value from the indexer, which joins repeated values
		/// into one comma-separated string. The dictionary uses the default case-sensitive key
		/// comparison, so lookups must match the header's casing.
		/// </summary>
		private static IDictionary<string, string> CopyHeadersToDictionary(WebHeaderCollection col)
		{
			var dict = new Dictionary<string, string>();
			foreach (var key in col.AllKeys)
			{
				dict.Add(key, col[key]);
			}
			return dict;
		}
		#endregion

    }
}
