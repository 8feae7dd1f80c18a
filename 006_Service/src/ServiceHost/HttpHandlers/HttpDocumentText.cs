/*
 * Returns the text of a page range of a viewing session's document. Start and end pages come from
 * the URL; the handler waits for the session's search context, asks the text service for the range
 * and reshapes the reply. When the text service reports the resource unusable because the document
 * has too many pages, the session is put into an error state and VerifySessionIsValid writes the
 * response; other failures become a generic error JSON body. The result is either encrypted with
 * the session secret and the client's iv, or sent as JSON compressed when the client accepts it.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

using MySystem.Web;
using Newtonsoft.Json;
using NLog;
using Ninject;

using WebException = System.Net.WebException;

using CommonCode;
using MiveNia;
using ServiceHost.HttpHandlers.MiveNia;

using Service.Domain;

class HttpDocumentText : PccHandler
{
	private static Logger logger = LogManager.GetCurrentClassLogger();

	public override void ProcessRequest(HttpContextBase context, Match match)
	{
		using (var timer = Kernel.Get<IStatisticsTimer>())
		{
			// GET - gets the text for pages in the document
			timer.Begin("Time|Http|Html5|DocumentText");

			var desiredConfidence = context.Request.QueryString["DesiredPageCountConfidence"];

			// Absent or unparseable page numbers fall back to 0.
			int startPage;
			if (!int.TryParse(match.Groups["PageNumberStart"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out startPage))
				startPage = 0;

			int endPage;
			if (!int.TryParse(match.Groups["PageNumberEnd"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out endPage))
				endPage = 0;

			var viewingSessionId = GetStringFromUrl(context, match, "DocumentID");
			var exactViewingSessionId = GetExactStringFromUrl(context, match, "DocumentID");

			var inParameter = context.Request.QueryString["iv"];

			var metricName = String.Format("ViewingSessionId='{0}', PageRange={1}-{2}", viewingSessionId, startPage,
				endPage);
			timer.LabelAsExternalTask("GET Document Text", metricName,
				ApiV1.ConstructHttpMetricName(context, "document_id_pages_text"));
			try
			{
				var config = Kernel.Get<IApplicationConfig>();

				var viewingSessionPropertiesRepository = Kernel.Get<IViewingSessionPropertiesRepository>();

				var viewingSession = viewingSessionPropertiesRepository.GetViewingSessionFromPublicId(exactViewingSessionId);
				var viewingSessionProperties = viewingSession.GetCreationProperties();

				timer.AssociateWithViewingSession(viewingSession);

				if (VerifySessionIsValid(logger, viewingSession, context))
					return;

				VerifyServerContentEnabled(viewingSession);

				// With encrypted page content the client must send iv; this ArgumentException is
				// not an EndUserException, so the catch at the end of this method does not handle
				// it.
				if (viewingSession.EncryptPageContent && string.IsNullOrEmpty(inParameter))
					throw new ArgumentException("Invalid value", "iv");

				string result = "";

				new Document(viewingSession.Id);
				var doc = viewingSession.GetDocument();
				var searchContextRepository = Kernel.Get<IDocumentSearchContextRepository>();

				var now = (long)(DateTime.UtcNow - new DateTime(2013, 1, 1)).TotalMilliseconds;
				// The remaining milliseconds until the document interactive alarm, measured from
				// the same fixed epoch, bound the wait for the search context.
				var timeout = (int) (ApiV1.DocumentInteractiveTimeoutAlarm - now);

				var restult = viewingSession.GetSearchContext(timeout);
				var pccTextService = Kernel.Get<IPccTextService>();

				try
				{
					// Pages are requested as a "start-end" range string, e.g. "3-5", and the
					// adapter shapes the reply using the session's serverSideSearch setting.
					var text = pccTextService.GetText(restult.contextId, startPage + "-" + endPage , timeoutAlarm: ApiV1.PageInteractiveTimeoutAlarm);
					result = TextServiceResponseAdapter.AdaptResponse(startPage, endPage, text, viewingSessionProperties.serverSideSearch);
				}
				catch (ResourceNotUsableException)
				{
					try
					{
						var restultSearchContext = pccTextService.GetSearchContext(restult.contextId, timeoutAlarm: ApiV1.PageInteractiveTimeoutAlarm);
						// Only the too-many-pages cause errors the session with status 480; any
						// other cause is rethrown into the catch below, which writes the generic
						// error body.
						if (!String.IsNullOrEmpty(restultSearchContext.errorCode) && restultSearchContext.errorCode.Equals(TooManyPagesInSourceDocumentException.ErrorCode, StringComparison.Ordinal))
						{
							var abortNotification = new DocumentAbortedNotificationParameters()
							{
								errorCode = TooManyPagesInSourceDocumentException.ErrorCode,
								httpStatus = 480,
							};
							viewingSessionPropertiesRepository.ErrorViewingSession(viewingSession.Id, abortNotification);
							viewingSession.ReportError(TooManyPagesInSourceDocumentException.ErrorCode, 100);
						}
						else
						{
							throw;
						}
					}
					catch (Exception ex)
					{
						// Clients get a generic errorCode 1 body; the exception details go only to
						// the log.
						result = JsonConvert.SerializeObject(new Dictionary<string, object>
						{
							{"errorCode", 1},
							{"errorDescription", "An error was logged on the server."},
						});
						logger.Error(ex, string.Format("Text processing failed @ {0}", doc.DocumentID));
						viewingSession.ReportError("PageTextFailed", 0);
					}

					// VerifySessionIsValid() will report invalid status code to the browser in case the document is in aborted due to error state
					if (VerifySessionIsValid(logger, viewingSession, context))
						return;
				}
				catch (Exception ex)
				{
					result = JsonConvert.SerializeObject(new Dictionary<string, object>
					{
						{"errorCode", 1},
						{"errorDescription", "An error was logged on the server."},
					});
					logger.Error(ex, string.Format("Text processing failed @ {0}", doc.DocumentID));
					viewingSession.ReportError("PageTextFailed", 0);
				}

				// The header states whether the body is encrypted, as lowercase true or false.
				context.Response.Headers.Add("Drarivan-Data-Encrypted", viewingSession.EncryptPageContent.ToString().ToLower());

				if (viewingSession.EncryptPageContent)
				{
					// EncryptResponse writes straight to the response stream using the session
					// secret and the client's iv; the secret is itself encrypted with iv and the
					// configured predefined key and returned in a header, and the x-user-defined
					// charset marks the body as raw bytes.
					EncryptResponse(result, inParameter, viewingSession.GetSecretKey(), context.Response.OutputStream);
					var outKey = EncryptSessionKey(viewingSession.GetSecretKey(), inParameter, config.PredefinedKey);
					context.Response.ContentType = "text/plain; charset=x-user-defined";
					context.Response.Headers.Add("Drarivan-Data-SK", outKey);
				}
				else
				{
					var acceptEncoding = context.Request.Headers["Accept-Encoding"];
					context.Response.ContentType = "application/json;charset=utf-8";

					using (Stream ms = new MemoryStream(Encoding.UTF8.GetBytes(result)))
						Kernel.Get<IGzipCompressor>().CompressIfNecessary(ms, acceptEncoding, context.Response.ContentType,
							context.Response);
				}

				context.Response.StatusCode = 200;
				context.Response.Cache.SetCacheability(HttpCacheability.NoCache);
			}
			catch (EndUserException e)
			{
				RespondWithEndUserException(logger, context, e, includeAffectedObjects: true);
			}
		}
	}
}
