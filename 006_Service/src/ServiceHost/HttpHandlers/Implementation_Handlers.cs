/*
 * Handles HTTP requests for viewing-session notifications, service health, service info, and
 * reading or deleting a viewing session. Each handler gets a statistics timer from Kernel, and the
 * `using` block disposes it when the request ends. Each handler writes its reply straight onto the
 * context. Viewing-session handlers read the ViewingSessionId route value in two forms: the exact
 * form is used to look the session up in the properties repository, and the other form goes into
 * timer labels. EndUserException is the expected failure path. Most handlers pass it to
 * RespondWithEndUserException, while the DELETE branch builds its own error response; any other
 * exception propagates to the caller.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using Service.Domain;
using MySystem.Web;
using Service.Infrastructure;
using Newtonsoft.Json;
using Ninject;
using System.Text.RegularExpressions;
using NLog;
using CommonCode;
using MiveNia;
using ServiceHost.HttpHandlers.MiveNia;

internal class HttpPutViewNotification : PccHandler
{
	public override void ProcessRequest(HttpContextBase context, Match match)
	{
		using ( var timer = Kernel.Get<IStatisticsTimer>() )
		{
			timer.Begin( "Time|Http|ViewNotification", "Http|ViewNotification" );

			var viewingSessionPublicId = GetStringFromUrl( context, match, "ViewingSessionId" );
			var viewingSessionPublicIdExact = GetExactStringFromUrl( context, match, "ViewingSessionId" );

			// The whole request body is read as one string, logged, and then parsed as JSON into
			// ViewNotificationParameters, whose viewer field picks the viewer type below.
			string reqInput = new StreamReader(context.Request.InputStream).ReadToEnd();
			logger.ReqInput(reqInput);
			var parameters = JsonConvert.DeserializeObject<ViewNotificationParameters>(reqInput);

			var labelDescription =
				String.Format( "ViewingSessionId='{0}', ViewerType={1}, UserAgent='{2}'", viewingSessionPublicId,
					parameters.viewer, context.Request.Headers["User-Agent"] );
			timer.LabelAsExternalTask( "POST View Notification", labelDescription, ApiV1.ConstructHttpMetricName(context, "viewingsession_id_notification_sessionstarted"));

			try
			{
				var viewingSessionPropertiesRepository = Kernel.Get<IViewingSessionPropertiesRepository>();
				var viewingSession = viewingSessionPropertiesRepository.GetViewingSessionFromPublicId(viewingSessionPublicIdExact);
				timer.AssociateWithViewingSession(viewingSession);

				// A true result ends the request here, so PrepareForViewing is not called and the
				// timer is never labelled successful.
				if (VerifySessionIsValid(logger, viewingSession, context))
				{
					return;
				}

				// The match is exact and case-sensitive. Only "Flash" maps to Unknown; every other
				// value, including "flash" or a missing viewer, stays Html5.
				ViewerType viewerType = ViewerType.Html5;
				if (parameters.viewer == "Flash")
				{
					viewerType = ViewerType.Unknown;
				}

				this.ViewingWorkflowManager.PrepareForViewing(viewingSession, viewerType, context.Request.Headers["User-Agent"], null);

				// Reached only if PrepareForViewing returns without throwing. No body or status is
				// written here, so the response keeps whatever defaults the context already has.
				timer.LabelAsSuccessful();
				return;
			}
			catch ( EndUserException ex )
			{
				RespondWithEndUserException( logger, context, ex, true );
				return;
			}
		}
	}
	/// <summary>
	/// NLog's GetCurrentClassLogger gives each handler class its own static logger, named after
	/// that class.
	/// </summary>
	private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
}

internal class HttpServiceCurrentHealth : PccHandler
{
	public override void ProcessRequest(HttpContextBase context, Match match)
	{
		using ( var timer = Kernel.Get<IStatisticsTimer>() )
		{
			timer.Begin("Time|Http|GetServiceCurrentHealth");
			timer.LabelAsExternalTask("GET Service Current Health", "None", ApiV1.ConstructHttpMetricName(context, "service_current_health"));
			try
			{
				var pccisRepository = Kernel.Get<IPccisInfoService>();
				var propertiesRetrieved = pccisRepository.GetInfo(); 
				logger.Info( "Service status is '{0}'", propertiesRetrieved.serviceStatus );
				// The comparison is exact, so only "running" gives 200 with body "OK". Any other
				// status, including null, gives 500 with an empty body.
				if ( propertiesRetrieved.serviceStatus == "running" )
				{
					context.Response.StatusCode = 200;
					context.Response.Write( "OK" );
				}
				else
				{
					context.Response.StatusCode = 500;
				}
				// Applied on both branches, so a health result is never served from cache.
				context.Response.Cache.SetCacheability(HttpCacheability.NoCache);
				return;
			}
			catch ( EndUserException ex )
			{
				RespondWithEndUserException( logger, context, ex, true );
				return;
			}
		}
	}
	private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
}

internal class HttpServiceCurrentInfo : PccHandler
{
	public override void ProcessRequest(HttpContextBase context, Match match)
	{
		using ( var timer = Kernel.Get<IStatisticsTimer>() )
		{
			timer.Begin("Time|Http|GetServiceCurrentInfo");
			timer.LabelAsExternalTask("GET Service Current Info", "None", ApiV1.ConstructHttpMetricName(context, "service_current_info"));
			try
			{
				var pccisRepository = Kernel.Get<IPccisInfoService>();
				var propertiesRetrieved = pccisRepository.GetInfo(); 
				logger.Info( "Service status is '{0}'", propertiesRetrieved.serviceStatus );

				// The whole object returned by GetInfo is serialized as it stands, so every public
				// field it carries ends up in the response.
				var json = JsonConvert.SerializeObject(propertiesRetrieved);
				context.Response.Write(json);
				context.Response.ContentType = "application/json;charset=utf-8";
				context.Response.StatusCode = 200;
				context.Response.Cache.SetCacheability(HttpCacheability.NoCache);
				return;
			}
			catch ( EndUserException ex )
			{
				RespondWithEndUserException( logger, context, ex, true );
				return;
			}
		}
	}
	private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
}

internal class HttpViewingSession : PccHandler
{
	public override void ProcessRequest(HttpContextBase context, Match match)
	{
		// GET returns the session's creation properties and DELETE expires the session. Both
		// branches return on every path, so any other method falls through to the exception at the
		// end.
		if (context.Request.HttpMethod == "GET")
		{
			using ( var timer = Kernel.Get<IStatisticsTimer>() )
			{
				timer.Begin("Time|Http|GetViewingSessionProperties");

				var viewingSessionPublicId = GetStringFromUrl( context, match, "ViewingSessionId" );
				var viewingSessionPublicIdExact = GetExactStringFromUrl( context, match, "ViewingSessionId" );

				var labelDescription = String.Format( "ViewingSessionId='{0}'", viewingSessionPublicId);
				timer.LabelAsExternalTask("GET ViewingSessionProperties", labelDescription, ApiV1.ConstructHttpMetricName(context, "viewingsession_id"));

				try
				{
					var viewingSessionPropertiesRepository = Kernel.Get<IViewingSessionPropertiesRepository>();
					var viewingSession = viewingSessionPropertiesRepository.GetViewingSessionFromPublicId(viewingSessionPublicIdExact);
					timer.AssociateWithViewingSession(viewingSession);

					if (VerifySessionIsAvailable(logger, viewingSession, context))
					{
						return;
					}

					var viewSessionProperties = viewingSession.GetCreationProperties();
					// This flag is set on the object from GetCreationProperties before the next
					// line serializes it, so the JSON sent to the client depends on it.
					viewSessionProperties._serialize_internals = false;
					var json = JsonConvert.SerializeObject(viewSessionProperties);
					context.Response.Write(json);
					context.Response.ContentType = "application/json;charset=utf-8";
					context.Response.StatusCode = 200;
					context.Response.Cache.SetCacheability(HttpCacheability.NoCache);
					return;
				}
				catch (EndUserException ex)
				{
					RespondWithEndUserException(logger, context, ex, true);
					return;
				}
			}
		}
		else if (context.Request.HttpMethod == "DELETE")
		{
			using (var timer = Kernel.Get<IStatisticsTimer>())
			{
				try
				{
					// Unlike the GET branch, this call sits inside the try, so the catch below
					// also covers failures in labelling and lookup.
					timer.Begin("Time|Http|DeleteViewingSession", "Http|DeletetViewingSession");

					var viewingSessionPublicId = GetStringFromUrl(context, match, "ViewingSessionId");
					var viewingSessionPublicIdExact = GetExactStringFromUrl(context, match, "ViewingSessionId");

					var labelDescription = String.Format("ViewingSessionId='{0}'", viewingSessionPublicId);
					timer.LabelAsExternalTask("DELETE ViewingSession", labelDescription, ApiV1.ConstructHttpMetricName(context, "viewingsession_id"));

					var viewingSessionPropertiesRepository = Kernel.Get<IViewingSessionPropertiesRepository>();

					ViewingSession viewingSession = null;
					try
					{
						viewingSession = viewingSessionPropertiesRepository.GetViewingSessionFromPublicId(viewingSessionPublicIdExact);
					}
					catch (EndUserException ex)
					{
						// A 403 from the lookup is rethrown as 404 "Not Found", with the original
						// as the inner exception. Every other status is rethrown unchanged with
						// `throw`, which keeps the stack trace.
						if (ex.HttpStatus == 403)
						{
							throw new EndUserException("Not Found", 404, ex);
						}
						throw;
					}

					timer.AssociateWithViewingSession(viewingSession);

					// Only sessions whose serverCaching is exactly "none" can be deleted. Any
					// other value fails with status 580 and error code
					// CannotDeleteCachedViewingSession, which the catch below writes as a JSON
					// body.
					if (viewingSession.GetCreationProperties().serverCaching != "none")
					{
						throw new EndUserException(580, new Error { ErrorCode = "CannotDeleteCachedViewingSession" });
					}

					var config = Kernel.Get<IApplicationConfig>();
					// The session and its document both expire at now plus
					// InternalOperationTimeout milliseconds; for example, 30000 means 30 seconds
					// from now. UtcNow is read separately for each call. The document is keyed by
					// the non-exact id.
					viewingSession.ExpireSession(DateTime.UtcNow + TimeSpan.FromMilliseconds(config.InternalOperationTimeout));

					var documentFileRepository = Kernel.Get<IDocumentFileRepository>();
					documentFileRepository.ExpireDocument(viewingSessionPublicId, DateTime.UtcNow + TimeSpan.FromMilliseconds(config.InternalOperationTimeout));

					// Return HTTP 204 No Content, on success
					timer.LabelAsSuccessful();
					context.Response.StatusCode = 204;
					context.Response.StatusDescription = "No Content";
					context.Response.Cache.SetCacheability(HttpCacheability.NoCache);
					return;
				}
				catch (EndUserException ex)
				{
					logger.Warn(ex, "Operation failed");
					context.Response.StatusCode = ex.HttpStatus;
					context.Response.StatusDescription = ex.Message;
					context.Response.Headers.Add("Drarivan-Status-Message", ex.Message);
					context.Response.Headers.Add("Drarivan-Status-Number", ex.DrarivanErrorNumber.ToString());
					context.Response.Cache.SetCacheability(HttpCacheability.NoCache);
					// A body is written only when an Error object is present and the status is not
					// 404. The 403-to-404 rewrite above therefore returns only headers.
					if (ex.Error != null && ex.HttpStatus != 404)
					{
						context.Response.ContentType = "application/json";
						context.Response.Write(ex.Error.ToJson());
					}
					return;
				}
			}
		}

		// Reached only for methods other than GET and DELETE.
		throw new InvalidOperationException("Must use GET or DELETE");
	}
	private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
}
