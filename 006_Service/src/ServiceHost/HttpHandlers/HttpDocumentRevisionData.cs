/*
 * Serves the GET endpoint that pages through the tracked changes of a viewing session's document
 * as JSON. ProcessRequest resolves the session and validates the limit and continueToken query
 * parameters through ValidateInputAndGetContinueToken. It then waits for the source documents
 * within the configured acquisition timeout. For comparison sessions it calls
 * RetrieveRevisionData, which reads one page of stored change records, keeps only whitelisted
 * change types and builds the next token. Viewing sessions get an empty result, and a wait that
 * times out yields a token back at position zero so the client polls again.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using MySystem.Web;
using Newtonsoft.Json;
using NLog;
using Ninject;
using CommonCode;
using Service.Domain;
using MiveNia;
using TimeoutException = System.TimeoutException;
using ServiceHost.HttpHandlers.MiveNia;

class HttpDocumentRevisionData : PccHandler
{
	private static Logger logger = LogManager.GetCurrentClassLogger();

	/// <summary>
	/// Change types allowed into responses; records of any other type are read from storage but
	/// dropped, so a page may hold fewer changes than the limit.
	/// </summary>
	private static readonly string[] publiclyAvailableChangeTypes = new []
		{
			"contentInserted", "contentDeleted", "propertyChanged", "paragraphNumberChanged", "paragraphPropertyChanged",
			"tablePropertyChanged", "sectionPropertyChanged", "styleDefinitionChanged", "contentMovedFrom",
			"contentMovedTo", "tableCellInserted", "tableCellDeleted", "tableCellsMerged"
		};

	public override void ProcessRequest(HttpContextBase context, Match match)
	{
		using (var timer = Kernel.Get<IStatisticsTimer>())
		{
			if (context.Request.HttpMethod == "GET")
			{
				timer.Begin("Time|Http|Html5|DocumentRevisionData");
				var externalViewingSessionId = GetExactViewingSessionIdFromV2Url(match);
				var internalviewingSessionId = GetInternalViewingSessionId(externalViewingSessionId);

				var limit = context.Request.QueryString["limit"];
				var continueToken = context.Request.QueryString["continueToken"];
				var metricName = String.Format("ViewingSessionId='{0}', limit={1}, continueToken='{2}'",
					internalviewingSessionId, limit, continueToken);
				timer.LabelAsExternalTask("GET Document RevisionData", metricName,
					ApiV1.ConstructHttpMetricName(context, "viewingsession_id_revisiondata"));
				try
				{
					var applicationConfig = Kernel.Get<IApplicationConfig>();

					var viewingSessionPropertiesRepository = Kernel.Get<IViewingSessionPropertiesRepository>();

					var viewingSession =
						viewingSessionPropertiesRepository.GetViewingSessionFromPublicIdV2(externalViewingSessionId);
					timer.AssociateWithViewingSession(viewingSession);

					// When this returns true the error response has already been written, so the
					// handler just stops.
					if (VerifySessionIsValid(logger, viewingSession, context))
						return;

					VerifyServerContentEnabled(viewingSession);

					var continueTokenObject = ValidateInputAndGetContinueToken(viewingSession, limit, continueToken);

					int intLimit;
					// A missing limit defaults to 100; present but invalid values were already
					// rejected by ValidateInputAndGetContinueToken, so TryParse only fails here on
					// an empty value.
					intLimit = int.TryParse(limit, out intLimit) ? intLimit : 100;

					DocumentComparisonRevisionDataParameters parameters = null;
					try
					{
						// Times are milliseconds from a fixed epoch; timeout is the absolute
						// deadline shared by every wait below, so the first wait gets the full
						// budget and later waits only what remains.
						var now = (long) (DateTime.UtcNow - new DateTime(2013, 1, 1)).TotalMilliseconds;
						var timeout = now + applicationConfig.DocumentAcquisitionTimeout;

						var documentFile = Kernel.Get<IDocumentFileRepository>();

						documentFile.WaitForAnySourceDocumentToBeUploaded(internalviewingSessionId, applicationConfig.DocumentAcquisitionTimeout);

						switch (viewingSession.GetSessionType())
						{
							case ViewingSessionType.Viewing:
								{
									parameters = new DocumentComparisonRevisionDataParameters();
									break;
								}
							case ViewingSessionType.Comparison:
								{
									// The remaining budget is recomputed before each wait: with a
									// 30000 ms budget and 12000 ms already spent, the
									// revised-document wait gets about 18000 ms and the
									// original-document wait whatever is left after it.
									now = (long)(DateTime.UtcNow - new DateTime(2013, 1, 1)).TotalMilliseconds;
									documentFile.WaitForComparisonSourceDocumentToBeUploaded(internalviewingSessionId,
										ComparisonSourceDocumentType.Revised, (int)(timeout - now));

									now = (long)(DateTime.UtcNow - new DateTime(2013, 1, 1)).TotalMilliseconds;
									documentFile.WaitForComparisonSourceDocumentToBeUploaded(internalviewingSessionId,
										ComparisonSourceDocumentType.Original, (int)(timeout - now));

									parameters = RetrieveRevisionData(viewingSession, continueTokenObject, intLimit);
									break;
								}
						}
					}
					catch (TimeoutException)
					{
						// A wait that runs out still answers 200, with a token at position zero
						// and continueAfter 1000 so the client asks again from the start.
						parameters = new DocumentComparisonRevisionDataParameters
						{
							continueToken = new ContinueToken(viewingSession.Id, 0).ExternalToken,
							continueAfter = 1000
						};
					}

					context.Response.ContentType = "application/json;charset=utf-8";
					var s = JsonConvert.SerializeObject(parameters);

					var acceptEncoding = context.Request.Headers["Accept-Encoding"];
					using (Stream ms = new MemoryStream(Encoding.UTF8.GetBytes(s)))
					{
						Kernel.Get<IGzipCompressor>().CompressIfNecessary(ms, acceptEncoding, context.Response.ContentType,
							context.Response);
					}

					context.Response.StatusCode = 200;
					context.Response.Cache.SetCacheability(HttpCacheability.NoCache);
					timer.LabelAsSuccessful();
				}
				catch (EndUserException e)
				{
					RespondWithEndUserException(logger, context, e, includeAffectedObjects: true);
				}
			}
			else
			{
				throw new InvalidOperationException("Must use only GET");
			}
		}
	}

	/// <summary>
	/// Rejects a limit that is present but not a positive integer, and a continueToken that fails
	/// to parse or belongs to another session, each with a 480 InvalidInput error naming the query
	/// parameter; with no token it starts a new one at position zero for this session.
	/// </summary>
	private ContinueToken ValidateInputAndGetContinueToken(ViewingSession viewingSession, string limit, string externalContinueToken)
	{
		if (!string.IsNullOrEmpty(limit))
		{
			var validLimit = true;

			int intLimit;
			if (!int.TryParse(limit, out intLimit) || intLimit <= 0)
				validLimit = false;

			if (!validLimit)
			{
				throw new EndUserException(480, new Error
				{
					ErrorCode = "InvalidInput",
					ErrorDetails = new ErrorDetails
					{
						In = Parts.QueryString,
						At = "limit",
						Expected = new ErrorExpected
						{
							Type = DataTypes.Integer,
							GreaterThan = 0
						}
					}
				});
			}
		}

		ContinueToken continueTokenObject = null;

		if (string.IsNullOrEmpty(externalContinueToken))
		{
			continueTokenObject = new ContinueToken(viewingSession.Id, 0);
			var newContinueToken = continueTokenObject.ExternalToken;
		}
		else
		{
			var validContinueToken = true;
			try
			{
				continueTokenObject = new ContinueToken(externalContinueToken);
				validContinueToken = continueTokenObject.ViewingSessionId == viewingSession.Id;
			}
			catch(Exception)
			{
				// Any exception while parsing the token is reported as invalid input rather than a
				// server error.
				validContinueToken = false;
			}

			if (!validContinueToken)
			{
				throw new EndUserException(480, new Error
				{
					ErrorCode = "InvalidInput",
					ErrorDetails = new ErrorDetails
					{
						In = Parts.QueryString,
						At = "continueToken"
					}
				});
			}
		}

		return continueTokenObject;
	}

	private bool IsChangeTypePubliclyAvailable(string changeType)
	{
		return publiclyAvailableChangeTypes.Contains(changeType);
	}

	/// <summary>
	/// Reads up to limit stored change records starting at the token's ContinueId, deserializes
	/// each into a Change and keeps the public ones; records that fail to deserialize are skipped.
	/// </summary>
	private DocumentComparisonRevisionDataParameters RetrieveRevisionData(ViewingSession viewingSession, ContinueToken continueToken, int limit)
	{
		var documentChangesRepository = Kernel.Get<IDocumentChangesRepository>();
		var result = new DocumentComparisonRevisionDataParameters();

		var viewingSessionDocument = viewingSession.GetDocument();

		string[] changes;
		int? nextContinueAfter;
		documentChangesRepository.ReadChanges(viewingSessionDocument.DocumentID, continueToken.ContinueId, limit, out changes, out nextContinueAfter);
		foreach (var c in changes)
		{
			try
			{
				var change = JsonConvert.DeserializeObject<DocumentComparisonRevisionDataParameters.Change>(c);
				if (IsChangeTypePubliclyAvailable(change.type))
					result.changes.Add(change);
			}
			catch (JsonException)
			{
				// The database contains an invalid JSON data, which means we have a bug in our system. 
			}
		}
		// A null nextContinueAfter leaves continueToken and continueAfter unset in the result.
		if (nextContinueAfter != null)
		{
			result.continueToken = continueToken.GetNextToken((int)nextContinueAfter).ExternalToken;
			// A full page tells the client to come back sooner: with limit 100, 100 raw records
			// give continueAfter 50 while 40 give 500; the count is of raw records, before type
			// filtering.
			result.continueAfter = limit == changes.Length ? 50 : 500;
		}
		return result;
	}
}
