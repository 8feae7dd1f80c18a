/*
 * Handles the PUT that sets what a viewing session displays: either a single work file or a
 * comparison pair of original and revised files. The body is validated first, then a work file is
 * associated directly, while a comparison checks licensing, the active renderer and that nothing
 * is uploaded yet, associates both sides and starts building the comparison result. Every
 * rejection reports an error on the session and throws an EndUserException with status 480 and a
 * body path, which the handler turns into the response. On success the document extension is
 * checked against a configured pattern and the response may be cached for the session's remaining
 * lifetime.
 */
using System;
using System.Globalization;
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
using WebException = System.Net.WebException;
using ServiceHost.HttpHandlers.MiveNia;

class HttpDocumentSourceRef : PccHandler
{
	private static Logger logger = LogManager.GetCurrentClassLogger();

	public override void ProcessRequest(HttpContextBase context, Match match)
	{
		using (var timer = Kernel.Get<IStatisticsTimer>())
		{
			if (context.Request.HttpMethod == "PUT")
			{
				// PUT - set the source file for this (viewing) session
				timer.Begin("Time|Http|DocumentSourceRef|Put", "Http|DocumentSourceRef|Put");
				// The plain id is used only in the metric label; the exact id is the one used to
				// look up the session.
				var externalViewingSessionId = GetStringFromUrl(context, match, "ViewingSessionId");
				var viewingSessionId = GetExactStringFromUrl(context, match, "ViewingSessionId");
				string jsonViewingSessionProperties;
				using (StreamReader sr = new StreamReader(context.Request.InputStream, Encoding.UTF8))
					jsonViewingSessionProperties = sr.ReadToEnd();
				logger.ReqInput(jsonViewingSessionProperties);
				// The body is parsed before the try block, so a JSON parse failure is not turned
				// into an EndUserException response by this handler.
				var sourceRefProperties =
					JsonConvert.DeserializeObject<SourceRefProperties>(jsonViewingSessionProperties);

				var metricName = String.Format("ViewingSessionId='{0}', refType='{1}' workFile={2}", externalViewingSessionId, sourceRefProperties.refType,
					sourceRefProperties.fileId);
				timer.LabelAsExternalTask("PUT Document SourceRef", metricName,
					ApiV1.ConstructHttpMetricName(context, "viewingsession_id_sourceref"));

				try
				{
					var viewingSessionPropertiesRepository = Kernel.Get<IViewingSessionPropertiesRepository>();

					var viewingSession =
						viewingSessionPropertiesRepository.GetViewingSessionFromPublicId(viewingSessionId);
					timer.AssociateWithViewingSession(viewingSession);

					if (VerifySessionIsValid(logger, viewingSession, context))
						return;

					// After ValidateInput, refType is either workFile or comparison with the
					// required file ids present, so the else branch below handles comparison only.
					ValidateInput(viewingSession, sourceRefProperties);

					var documentFileRepository = Kernel.Get<IDocumentFileRepository>();
					var documentExtension = string.Empty;

					if (sourceRefProperties.refType == "workFile")
					{
						// A work file can be set only once; if a document is already uploaded for
						// the session the request fails with CannotChangeDocument.
						if (documentFileRepository.DocumentIsUploaded(viewingSession.Id))
						{
							viewingSession.ReportError("CannotChangeDocument", 100);
							throw new EndUserException(480, new Error
							{
								ErrorCode = "CannotChangeDocument",
								ErrorDetails = new ErrorDetails
								{
									In = Parts.Body,
									At = "fileId"
								}
							});
						}

						try
						{
							// Associate fills documentExtension through the ref argument; a
							// WebException from it is reported as NotFound on fileId.
							documentFileRepository.Associate(viewingSession, sourceRefProperties.fileId, ref documentExtension);
						}
						catch (WebException)
						{
							viewingSession.ReportError("FileIdNotFound", 100);
							throw new EndUserException(480, new Error
							{
								ErrorCode = "NotFound",
								ErrorDetails = new ErrorDetails
								{
									In = Parts.Body,
									At = "fileId"
								}
							});
						}
					}
					else
					{
						// All checks run before either file is associated: the feature must be
						// licensed and enabled, neither comparison side may be uploaded, and no
						// ordinary document may be uploaded either.
						ValidateDocumentComparisonFeaturePrerequisites(viewingSession);
						ValidateComparisonSourceDocumentIsNotUploaded(documentFileRepository, viewingSession, ComparisonSourceDocumentType.Original);
						ValidateComparisonSourceDocumentIsNotUploaded(documentFileRepository, viewingSession, ComparisonSourceDocumentType.Revised);
						ValidateSourceDocumentIsNotUploaded(documentFileRepository, viewingSession);

						AssociateComparisonSourceDocumentWithViewingSession(documentFileRepository, viewingSessionPropertiesRepository, viewingSession, sourceRefProperties.original.fileId, ComparisonSourceDocumentType.Original);
						AssociateComparisonSourceDocumentWithViewingSession(documentFileRepository, viewingSessionPropertiesRepository, viewingSession, sourceRefProperties.revised.fileId, ComparisonSourceDocumentType.Revised);

						var viewingSessionService = Kernel.Get<IViewingSessionService>();

						// Comparison processing is started only after both the original and
						// revised files are associated.
						viewingSessionService.BeginMakingComparisonResultDocumentAvailable(viewingSession);
					}

					var config = Kernel.Get<IApplicationConfig>();

					// Both the extension and the configured pattern are lowercased before
					// matching; in the comparison branch documentExtension stays empty, so the
					// pattern must match an empty string for comparison requests to pass.
					if (!Regex.Match(documentExtension.ToLowerInvariant(), config.ViewingSessionPropertyDocumentExtension.ToLowerInvariant()).Success)
					{
						viewingSession.ReportError("FileExtensionContainsIllegalValue", 100);
						throw new EndUserException("DocumentExtension does not pass ViewingSessionPropertyDocumentExtension test criterion.");
					}

					var timeFromStart = viewingSession.GetCreationProperties().creationTime;
					// creationTime is parsed as UTC with the invariant culture, so the difference
					// from UtcNow does not depend on the server's time zone or locale.
					var vsStartTime =
						DateTime.Parse(timeFromStart, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
					var diff = DateTime.UtcNow.Subtract(vsStartTime);
					// Max-age is the session's remaining lifetime, floored at zero: with a 1200 s
					// timeout and a session created 200 s ago, the response may be cached for 1000
					// s.
					var ttl = Math.Max(0, config.ViewingSessionTimeoutSeconds - (int)diff.TotalSeconds);
					context.Response.StatusCode = 200;
					context.Response.Cache.SetCacheability(HttpCacheability.Public);
					context.Response.Cache.SetMaxAge(new TimeSpan(0, 0, ttl));
					timer.LabelAsSuccessful();
				}
				catch (EndUserException e)
				{
					RespondWithEndUserException(logger, context, e, includeAffectedObjects: true);
				}
			}
		}
	}

	/// <summary>
	/// Suppresses the session error when the abort was caused by too many pages in the source
	/// document; otherwise the base decision stands.
	/// </summary>
	public override bool ShouldThrowSessionError(DocumentAbortedNotificationParameters sessionAbortProperties)
	{
		var result = base.ShouldThrowSessionError(sessionAbortProperties);
		if (!result)
		{
			return false;
		}

		return !sessionAbortProperties.IsErrorSet(TooManyPagesInSourceDocumentException.ErrorCode);
	}

	/// <summary>
	/// Checks one reference in order: refType present, refType equal to workFile, then fileId
	/// present; each failure reports a session error and throws a 480 error whose At path is
	/// prefixed with propertyPath, e.g. "original.fileId".
	/// </summary>
	private void ValidateRefPropertiesInput(ViewingSession viewingSession, string refType, string fileId, string propertyPath = "")
	{
		if (string.IsNullOrEmpty(refType))
		{
			viewingSession.ReportError("MissingInputRefType", 100);
			throw new EndUserException(480, new Error
			{
				ErrorCode = "MissingInput",
				ErrorDetails = new ErrorDetails
				{
					In = Parts.Body,
					At = propertyPath + "refType",
					Expected = new ErrorExpected
					{
						Type = DataTypes.String,
						Value = "workFile"
					}
				}
			});
		}

		// Only workFile is accepted here, including for each comparison side.
		if (refType != "workFile")
		{
			viewingSession.ReportError("InvalidInputRefType", 100);
			throw new EndUserException(480, new Error
			{
				ErrorCode = "InvalidInput",
				ErrorDetails = new ErrorDetails
				{
					In = Parts.Body,
					At = propertyPath + "refType",
					Expected = new ErrorExpected
					{
						Type = DataTypes.String,
						Value = "workFile"
					}
				}
			});
		}

		if (string.IsNullOrEmpty(fileId))
		{
			viewingSession.ReportError("MissingInputFileId", 100);
			throw new EndUserException(480, new Error
			{
				ErrorCode = "MissingInput",
				ErrorDetails = new ErrorDetails
				{
					In = Parts.Body,
					At = propertyPath + "fileId",
					Expected = new ErrorExpected
					{
						Type = DataTypes.String,
					}
				}
			});
		}
	}

	/// <summary>
	/// A missing comparison side fails with MissingInput at its property name; otherwise its fields
	/// are checked under a dotted prefix.
	/// </summary>
	private void ValidateComparsionRefObjectInput(ViewingSession viewingSession, ComparisonRefProperties comparisonRef, string propertyPath)
	{
		if (comparisonRef == null)
		{
			viewingSession.ReportError("MissingInputOriginal", 100);
			throw new EndUserException(480, new Error
			{
				ErrorCode = "MissingInput",
				ErrorDetails = new ErrorDetails
				{
					In = Parts.Body,
					At = propertyPath,
					Expected = new ErrorExpected
					{
						Type = DataTypes.Object,
					}
				}
			});
		}

		ValidateRefPropertiesInput(viewingSession, comparisonRef.refType, comparisonRef.fileId, propertyPath + ".");
	}

	/// <summary>
	/// The top-level refType decides the shape: workFile needs fileId at the root, comparison needs
	/// original and revised objects, and any other value, including none, fails with InvalidInput
	/// listing both allowed values.
	/// </summary>
	private void ValidateInput(ViewingSession viewingSession, SourceRefProperties sourceRef)
	{
		var refType = sourceRef.refType;

		if (refType == "workFile")
		{
			ValidateRefPropertiesInput(viewingSession, refType, sourceRef.fileId);
		}
		else if (refType == "comparison")
		{
			ValidateComparsionRefObjectInput(viewingSession, sourceRef.original, "original");
			ValidateComparsionRefObjectInput(viewingSession, sourceRef.revised, "revised");
		}
		else
		{
			viewingSession.ReportError("InvalidInputRefType", 100);
			throw new EndUserException(480, new Error
			{
				ErrorCode = "InvalidInput",
				ErrorDetails = new ErrorDetails
				{
					In = Parts.Body,
					At = "refType",
					Expected = new ErrorExpected
					{
						Type = DataTypes.String,
						Enum = new [] {"workFile", "comparison"}
					}
				}
			});
		}
	}

	/// <summary>
	/// Comparison needs the MsOfficeConversion license feature and the active office renderer set
	/// to msoffice, compared ignoring case; failures give FeatureNotLicensed and FeatureDisabled
	/// respectively.
	/// </summary>
	private void ValidateDocumentComparisonFeaturePrerequisites(ViewingSession viewingSession)
	{

		var licenceService = Kernel.Get<ILicenseService>();
		if (!licenceService.IsFeatureLicensed(LicenseFeature.MsOfficeConversion))
		{
			viewingSession.ReportError("MsOfficeRendererIsNotLicensed", 100);
			throw new EndUserException(480, new Error
			{
				ErrorCode = "FeatureNotLicensed"
			});
		}

		var conversionInfo = Kernel.Get<IOfficeConversionServiceInfo>();
		if (!String.Equals(conversionInfo.GetActiveRenderer(), "msoffice", StringComparison.OrdinalIgnoreCase))
		{
			viewingSession.ReportError("MsOfficeRendererIsNotEnabled", 100);
			throw new EndUserException(480, new Error
			{
				ErrorCode = "FeatureDisabled"
			});
		}
	}

	private void ValidateComparisonSourceDocumentIsNotUploaded(IDocumentFileRepository documentFileRepository, ViewingSession viewingSession, ComparisonSourceDocumentType sourceDocumentType)
	{
		if (documentFileRepository.ComparisonSourceDocumentIsUploaded(viewingSession.Id, sourceDocumentType))
		{
			viewingSession.ReportError("CannotChangeDocument", 100);
			throw new EndUserException(480, new Error
			{
				ErrorCode = "CannotChangeDocument",
				ErrorDetails = new ErrorDetails
				{
					In = Parts.Body,
					At = sourceDocumentType.ToString().ToLowerInvariant() + ".fileId"
				}
			});
		}
	}

	private void ValidateSourceDocumentIsNotUploaded(IDocumentFileRepository documentFileRepository, ViewingSession viewingSession)
	{
		
		if (documentFileRepository.DocumentIsUploaded(viewingSession.Id))
		{
			viewingSession.ReportError("IncorrectUsage", 100);
			throw new EndUserException(480, new Error
			{
				ErrorCode = "IncorrectUsage"
			});
		}
	}

	/// <summary>
	/// Passes a callback that receives the source file's extension and throws
	/// UnsupportedFormatForComparison when conversion cannot handle it; only a WebException is
	/// turned into NotFound, so that EndUserException passes through unchanged.
	/// </summary>
	private void AssociateComparisonSourceDocumentWithViewingSession(IDocumentFileRepository documentFileRepository,  IViewingSessionPropertiesRepository viewingSessionPropertiesRepository, ViewingSession viewingSession, string fileId, ComparisonSourceDocumentType sourceDocumentType)
	{
		try
		{
			documentFileRepository.AssociateComparisonSourceDocument(viewingSession, fileId, sourceDocumentType, sourceDocumentFileExtension =>
			{
				var pccDocumentConversionService = Kernel.Get<IPccDocumentConversionService>();
				if (!pccDocumentConversionService.CanSupportDocumentTypeForComparison(sourceDocumentFileExtension))
				{
					viewingSession.ReportError("UnsupportedFormatForComparison", 100);
					throw new EndUserException(480, new Error
					{
						ErrorCode = "UnsupportedFormatForComparison",
						ErrorDetails = new ErrorDetails
						{
							In = Parts.Body,
							At = sourceDocumentType.ToString().ToLowerInvariant() + ".fileId"
						}
					});
				}
			});
		}
		catch (WebException)
		{
			viewingSession.ReportError("FileIdNotFound", 100);
			throw new EndUserException(480, new Error
			{
				ErrorCode = "NotFound",
				ErrorDetails = new ErrorDetails
				{
					In = Parts.Body,
					At = sourceDocumentType.ToString().ToLowerInvariant() + ".fileId"
				}
			});
		}
	}
}
