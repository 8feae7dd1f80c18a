/*
 * Downloads a document from an outside URI through a separate service, and returns the streamed
 * response only when it has HTTP 200 status. AdaptUri encodes the intention, the real verb and the
 * target URI into a path under the service name, and that path is always sent as a POST. Status
 * 480, 580 and any other non-200 code are turned into exceptions.
 */
using System;
using System.Net;

using NLog;

using Newtonsoft.Json;

using Ninject.Parameters;

using MiveNia;

using ServiceHost.HttpHandlers.MiveNia;

using Service.Domain;
using Service.Infrastructure;

namespace MiveNia
{
	internal class PccPublicRequestService: IPccPublicRequestService
	{
		private readonly IApplicationConfig applicationConfig;
		private static Logger logger = LogManager.GetCurrentClassLogger();

		private IServiceHttpRequest serviceRequest;
		/// <summary>
		/// Used both as the first path segment and as the key for looking up the service
		/// configuration.
		/// </summary>
		private const string ServiceName = "public-request-service";

		/// <summary>
		/// Lowercased into the path by AdaptUri; None is never passed in the shown code.
		/// </summary>
		internal enum Intention
		{
			None = 0,
			Internal,
			External,
		}

		/// <summary>
		/// Written into the path with the enum name's casing, so GET stays uppercase.
		/// </summary>
		internal enum Verb
		{
			None = 0,
			GET,
			POST,
			PUT,
			DELETE
		};

		public PccPublicRequestService(IApplicationConfig applicationConfig, IServiceHttpRequest serviceRequest)
		{
			this.applicationConfig = applicationConfig;
			this.serviceRequest = serviceRequest;
		}

		/// <summary>
		/// Example: External, GET and a URI with scheme https, authority h:8080 and path and query
		/// /a?b=1 give /public-request-service/external/GET/https/h:8080/a?b=1. Authority omits the
		/// port when it is the scheme's default.
		/// </summary>
		internal static string AdaptUri(Intention intention, Verb verb, Uri uri)
		{
			return string.Format("/{0}/{1}/{2}/{3}/{4}{5}", PccPublicRequestService.ServiceName,
				intention.ToString().ToLower(),
				verb.ToString(),
				uri.Scheme,
				uri.Authority,
				uri.PathAndQuery);
		}

		// IPccPublicRequestService
		public IStreamedHttpResponse DownloadDocument(Uri uri, long timeout)
		{
			// The service's connection settings come from the shared cache, keyed by ServiceName.
			var serviceConfig = PccHandler.ServiceConfigurationsCache.GetServiceConfiguration(PccPublicRequestService.ServiceName);
			// The outer call is always a POST with no body or headers; the actual GET to the
			// outside URI is encoded in the path. The caller's timeout is passed through
			// unchanged.
			var response = serviceRequest.IssueRequestForStream(serviceConfig, "POST", AdaptUri(Intention.External, Verb.GET, uri), null, null, timeout);

			// A status code of 480 means Invalid or Missing input
			if (response.StatusCode == 480)
			{
				logger.Info("InvalidOrMissingInput");
				throw new Exception("InvalidOrMissingInput");
			}

			// A status code of 580 means Internal error
			if (response.StatusCode == 580)
			{
				logger.Info("InternalError");
				throw new Exception("InternalError");
			}

			// Any other status, including other 2xx codes, throws with the response's status
			// description.
			if (response.StatusCode != (int)HttpStatusCode.OK)
			{
				throw new Exception(response.StatusDescription);
			}

			return response;
		}
	}
}
