/*
 * Coordinates server-side rendering of a viewing session's document: it works out page counts,
 * document and page attributes, full pages, scaled pages, tiles and thumbnails, and starts
 * background conversion strategies. Every result is cached in the group-state repository under a
 * group name made unique by the session properties' distinguisher. A result is made by the caller
 * that wins a "_Creating" signal, while other callers wait on the cache with a timeout and a
 * cancellation check. Deadlines are absolute millisecond alarms counted from a fixed epoch, so the
 * remaining time is always the alarm minus the current time. Conversion-service choice depends on
 * the cached document content type, the source file extension and watermarks.
 */
using System;
using System.IO;
using Ninject;
using NLog;
using System.Linq;
using System.Collections.Generic;
using MiveNia;
using Service.Domain;
using Service.Infrastructure;
using ServiceHost.HttpHandlers;
using Newtonsoft.Json;
using System.Threading.Tasks;
using System.Threading;
using System.Text.RegularExpressions;
using Service.Domain.ConversionStrategies;
using Service.Domain.ConversionTasks;
using CommonCode;

/// <summary>
/// Callers outside this class include the conversion strategies and tasks built in
/// BeginMakingIntermediatePagesAvailable, which receive this instance and call its public helpers
/// such as CopyIntermediateFileToGroupState, WaitForIntermediateFile and ReadOrCreateInt.
/// </summary>
class ViewingWorkflowManager : IViewingWorkflowManager
{
	private static Logger logger = LogManager.GetCurrentClassLogger();
	/// <summary>
	/// Captures the digits after "MSIE " into the group named version; for example "MSIE 10.0"
	/// yields "10".
	/// </summary>
	private static Regex ieUserAgentRegex = new Regex (@"MSIE (?<version>\d+)");
	/// <summary>
	/// Dependencies are injected once through the constructor and never reassigned, so the instance
	/// holds no per-request state of its own.
	/// </summary>
	private readonly IServiceLocator serviceLocator;
	private readonly IViewingSessionPropertiesRepository viewingSessionPropertiesRepository;
	private readonly IDocumentFileRepository documentFileRepository;
	private readonly IDocumentSearchContextRepository documentSearchContextRepository;
	private readonly IApplicationConfig applicationConfig;
	private readonly IDocumentAttributesCreator documentAttributesCreator;
	private readonly IDocumentChangesRepository documentChangesRepository;

	//constants
	private const string intermediateGenerationGroupName = "IntermediateGeneration_";
	/// <summary>
	/// Group-name templates: each becomes unique per session properties through
	/// ConstructUniqueGroupName, and the same names must be rebuilt identically by readers and
	/// writers or the cached entry will not be found.
	/// </summary>
	private const string intermediateGenerationStartPagesGroupName = "StartPages_";
	/// <summary>
	/// Formatted with page number and extension; for example page 2 as "svgb" gives
	/// "IntermediatePage_2.svgb" before the distinguisher suffix is added.
	/// </summary>
	private const string intermediatePageGroupName = "IntermediatePage_{0}.{1}";
	private const string alternatePageGroupName = "AlternatePage_{0}.{1}";
	private const string intermediateDocumentGroupName = "IntermediateDocument.{0}";
	private const string actualPageCountGroupName = "ActualPageCount";
	private const string documentContentTypeGroupName = "DocumentAttributes_DocumentContentType";
	/// <summary>
	/// Appended to a group name to form the signal that decides which caller creates the cached
	/// value.
	/// </summary>
	private const string creatingGroupNameSuffix = "_Creating";
	private const string pageAttributesGroupName = "PageAttributes_";
	private const string scaledPageGroupName = "ScaledPage_{0}.{1}";
	/// <summary>
	/// Placeholders are scale, x, y, width, height and file type, so every distinct tile request
	/// gets its own cache entry.
	/// </summary>
	private const string tileGroupName = "ScaledTile_{0}_{1}_{2}_{3}_{4}.{5}";
	private const string thumbnailPageGroupName = "ThumbnailPage_{0}.{1}";
	/// <summary>
	/// Appended to a page group name to mark that its SVG cache entry was deliberately removed,
	/// which VerifySvgCacheRemoved later checks.
	/// </summary>
	private const string svgOutputRemovedSuffix = "_Removed";
	private const string formTypeGroupName = "FormType";
	private const string excelSheetsGroupName = "ExcelSheets";

	public ViewingWorkflowManager(IServiceLocator serviceLocator, IViewingSessionPropertiesRepository viewingSessionPropertiesRepository, IDocumentFileRepository documentFileRepository,
		IDocumentSearchContextRepository documentSearchContextRepository, IApplicationConfig applicationConfig, IDocumentAttributesCreator documentAttributesCreator, IDocumentChangesRepository documentChangesRepository)
	{
		this.serviceLocator = serviceLocator;
		this.viewingSessionPropertiesRepository = viewingSessionPropertiesRepository;
		this.documentFileRepository = documentFileRepository;
		this.documentSearchContextRepository = documentSearchContextRepository;
		this.applicationConfig = applicationConfig;
		this.documentAttributesCreator = documentAttributesCreator;
		this.documentChangesRepository = documentChangesRepository;
	}

	/// <summary>
	/// Wraps the three-argument overload with the document interactive alarm and turns password and
	/// too-many-pages failures into a session error plus an EndUserException with HTTP status 480.
	/// </summary>
	public string GetDocumentAttributes_PageCount(ViewingSession viewingSession, int desiredPageCountConfidence)
	{
		long maxTimeAlarm = ApiV1.DocumentInteractiveTimeoutAlarm;
		string result = string.Empty;
		try {
			result = GetDocumentAttributes_PageCount (viewingSession, desiredPageCountConfidence, maxTimeAlarm);
		} catch (PasswordProtectedDocumentException) {
			var abortNorificatiomParameters = new DocumentAbortedNotificationParameters
				{
					endUserMessage = "Document requires a password",
					httpStatus = 480,
					drarivanErrorNumber = EndUserException.DocumentRequiresAPassword
				};
			// The session is marked errored before throwing, so other threads waiting with
			// ThrowIfViewingSessionIsStoppedOrErrored stop waiting as well.
			viewingSessionPropertiesRepository.ErrorViewingSession (viewingSession.Id, abortNorificatiomParameters);
			throw new EndUserException (
				abortNorificatiomParameters.endUserMessage,
				abortNorificatiomParameters.httpStatus,
				abortNorificatiomParameters.drarivanErrorNumber);
		} catch (TooManyPagesInSourceDocumentException) {
			var abortNorificatiomParameters = new DocumentAbortedNotificationParameters
				{
					errorCode = TooManyPagesInSourceDocumentException.ErrorCode,
					httpStatus = 480
				};
			viewingSessionPropertiesRepository.ErrorViewingSession (viewingSession.Id, abortNorificatiomParameters);
			throw new EndUserException (
				abortNorificatiomParameters.httpStatus,
				new Service.Domain.Error { ErrorCode = TooManyPagesInSourceDocumentException.ErrorCode });
		}
		return result;
	}

	/// <summary>
	/// Asks for confidence 100 and reads PageCount from the returned JSON; the JSON carries
	/// pageCount in every branch of the overload, including the spreadsheet branch that also adds
	/// sheets.
	/// </summary>
	public int GetActualPageCount(Document document, ViewingSession viewingSession, long maxTimeAlarm)
	{
		viewingSession.GetCreationProperties ();
		var documentAttributes = JsonConvert.DeserializeObject<MiveNia.DocumentFileAttributes> ( GetDocumentAttributes_PageCount (viewingSession, 100, maxTimeAlarm));
		return documentAttributes.PageCount;
	}

	/// <summary>
	/// Only the Html5 viewer triggers generation. SVG is used only when both the user agent yields
	/// a preferred SVG type and the document supports SVG; otherwise PNG pages are started.
	/// Generation begins at page 0, which places it in the start-page group.
	/// </summary>
	public void PrepareForViewing(ViewingSession viewingSession, ViewerType viewerType, string userAgent, string requestedContentType)
	{
		var creationProperties = viewingSession.GetCreationProperties ();
		var document = viewingSession.GetDocument ();
		if (viewerType == ViewerType.Html5)
		{
			string preferredSvgType;
			if (CheckUserAgentForSvgSupport (userAgent, out preferredSvgType) && CheckDocumentForSvgSupport(document, creationProperties, requestedContentType)) 
			{
				// Stored on the session so that later thumbnail and page-attribute calls request
				// the same SVG flavour.
				viewingSession.PreferredSvgType = preferredSvgType;
				BeginMakingIntermediatePagesAvailable (viewingSession, preferredSvgType, 0);
			} 
			else
			{
				BeginMakingIntermediatePagesAvailable (viewingSession, "png", 0);
			}
		}
	}


	/// <summary>
	/// Unlike the viewer overload, the requested type is used as is unless it is SVG and the
	/// document cannot produce SVG, in which case PNG generation is started.
	/// </summary>
	public void PrepareForViewing(ViewingSession viewingSession, string requestedContentType)
	{
		var creationProperties = viewingSession.GetCreationProperties ();
		var document = viewingSession.GetDocument ();
		var extension = requestedContentType;
		if (Service.Infrastructure.ContentType.IsSvg(requestedContentType) && !CheckDocumentForSvgSupport(document, creationProperties, requestedContentType)) 
		{
			extension = "png";
		}
		BeginMakingIntermediatePagesAvailable (viewingSession, extension, 0);
	}


	/// <summary>
	/// Returns the page's attributes JSON for the given extension, creating it once per page and
	/// extension by opening the intermediate page and extracting attributes from it. SVG requests
	/// on documents without SVG support are answered from PNG.
	/// </summary>
	public string GetPageAttributes(ViewingSession viewingSession, int zeroBasedPageNumber, string extension)
	{
		var creationProperties = viewingSession.GetCreationProperties ();
		var redirectedPage = new Page (viewingSession.GetDocument (), zeroBasedPageNumber);
		long maxTimeAlarm = ApiV1.PageInteractiveTimeoutAlarm;

		if (Service.Infrastructure.ContentType.IsSvg(extension) && !CheckDocumentForSvgSupport(redirectedPage.Document, creationProperties, extension)) 
		{
			extension = "png";
		}


		string viewingSessionPropertiesDistinguisher = creationProperties.GetUniqueName();
		string nonUniquePageAttributesGroupName = pageAttributesGroupName + extension;
		// The attributes group name does not include the page number, because the group is stored
		// against the page object itself.
		string uniquePageAttributesGroupName = ConstructUniqueGroupName (nonUniquePageAttributesGroupName, viewingSessionPropertiesDistinguisher);
		// On a cache miss, the winning caller starts generation for the page's group, opens the
		// intermediate page within the page alarm and disposes the stream after extraction.
		return ReadOrCreateString (viewingSession.GetPage(zeroBasedPageNumber), extension, redirectedPage, uniquePageAttributesGroupName, () => 
		{ 
			BeginMakingIntermediatePagesAvailable(viewingSession, extension, redirectedPage.ZeroBasedPageNumber); 
			using (var intermediateFileStream = GetIntermediatePage(viewingSession.GetPage(zeroBasedPageNumber), extension, maxTimeAlarm))
			{
				return PageAttributesExtractor.ExtractPageAttributes (intermediateFileStream, extension);
			}
		});
	}

	// This method was added to avoid making the PDF Conversion Server interrogate a document if at all possible just to respond to a request for page attributes.
	public string GetExistingPageAttributes(ViewingSession viewingSession, int zeroBasedPageNumber, IEnumerable<string> extensions)
	{
		var creationProperties = viewingSession.GetCreationProperties ();
		var redirectedPage = new Page (viewingSession.GetDocument (), zeroBasedPageNumber);
		long maxTimeAlarm = ApiV1.PageInteractiveTimeoutAlarm;

		string pageAttributes = null;
		string viewingSessionPropertiesDistinguisher = creationProperties.GetUniqueName();

		foreach (string extension in extensions) {
			string nonUniquePageGroupName = string.Format (intermediatePageGroupName, zeroBasedPageNumber, extension);
			string pageGroupName = ConstructUniqueGroupName (nonUniquePageGroupName, viewingSessionPropertiesDistinguisher);
			string nonUniquePageAttributesGroupName = pageAttributesGroupName + extension;
			string uniquePageAttributesGroupName = ConstructUniqueGroupName (nonUniquePageAttributesGroupName, viewingSessionPropertiesDistinguisher);

			// A timeout of 0 makes this a non-blocking read of an existing value.
			pageAttributes = serviceLocator.GroupStateRepository.ReadString (redirectedPage, uniquePageAttributesGroupName, timeoutInMillisecondsIfAnotherThreadSignaledAnExecutionForTheSameDataPendingCache: 0, throwIfNotAvailable: null);
			if (string.IsNullOrEmpty (pageAttributes)) {
				if (serviceLocator.GroupStateRepository.CachedResultFileIsAvailable (redirectedPage, pageGroupName)) {
					pageAttributes = ReadOrCreateString (
						viewingSession.GetPage (zeroBasedPageNumber), extension, redirectedPage, uniquePageAttributesGroupName,
						() => {
							BeginMakingIntermediatePagesAvailable (viewingSession, extension, redirectedPage.ZeroBasedPageNumber);
							using (var intermediateFileStream = GetIntermediatePage (viewingSession.GetPage (zeroBasedPageNumber), extension, maxTimeAlarm)) {
								return PageAttributesExtractor.ExtractPageAttributes (intermediateFileStream, extension);
							}
						});
				}
			}

			if (!string.IsNullOrEmpty (pageAttributes)) {
				break;
			}
		}

		return pageAttributes;
	}

	/// <summary>
	/// Non-SVG types are always supported; SVG depends on the session document's content type and
	/// the raster settings checked by CheckDocumentForSvgSupport.
	/// </summary>
	public bool PageSupportsFileType(ViewingSessionPage page, string requestedFileType)
	{
		return !Service.Infrastructure.ContentType.IsSvg (requestedFileType) || 
			CheckDocumentForSvgSupport (page.ViewingSession.GetDocument (), page.ViewingSession.GetCreationProperties (), requestedFileType);
	}

	/// <summary>
	/// Serves only SVG full pages. When the document cannot give SVG, it returns a small JSON body
	/// with errorCode SvgNotAvailable and the PNG page attributes instead of image data, so the
	/// client can fall back.
	/// </summary>
	public Stream GetPage(ViewingSessionPage page, string requestedFileType)
	{
		if (!Service.Infrastructure.ContentType.IsSvg(requestedFileType)) {
			throw new ArgumentException ("Unacceptable value: " + requestedFileType, "requestedFileType");
		}
		ViewingSession viewingSession = page.ViewingSession;
		ViewingSessionProperties viewingSessionProperties = viewingSession.GetCreationProperties ();
		long maxTimeAlarm = ApiV1.PageInteractiveTimeoutAlarm;
		if (!PageSupportsFileType (page, requestedFileType)) {
			// The doubled braces escape literal braces in the format string; the result looks like
			// {"errorCode": "SvgNotAvailable", "pageAttributes": {...}}.
			var attributes = (String.Format("{{ \"errorCode\": \"SvgNotAvailable\", \"pageAttributes\": {0} }}", GetPageAttributes (page.ViewingSession, page.ZeroBasedPageNumber, "png")));

			MemoryStream memoryStream = new MemoryStream ();
			var writer = new StreamWriter (memoryStream);
			writer.Write (attributes);
			writer.Flush ();
			// Rewinds the stream so the caller reads the JSON from the start rather than from the
			// end position left by writing.
			memoryStream.Position = 0;
			viewingSession.ReportError("UnsupportedContentType", 10);
			return memoryStream;
		}

		return GetIntermediatePage(page, requestedFileType, maxTimeAlarm);
	}

	/// <summary>
	/// SVG requests go to GetPage unscaled. Only "jpeg" and "png" may be scaled; any other type is
	/// reported and rejected with ArgumentException.
	/// </summary>
	public Stream GetScaledPage(ViewingSessionPage page, double scale, string requestedFileType)
	{
		long maxTimeAlarm = ApiV1.PageInteractiveTimeoutAlarm;
		if (Service.Infrastructure.ContentType.IsSvg(requestedFileType))
		{
			return GetPage (page, requestedFileType);
		}

		if ("jpeg" != requestedFileType && "png" != requestedFileType) {
			page.ViewingSession.ReportError("InvalidContentType", 100);
			throw new ArgumentException ("Unacceptable value: " + requestedFileType, "requestedFileType");
		}

		ViewingSession viewingSession = page.ViewingSession;
		ViewingSessionProperties viewingSessionProperties = viewingSession.GetCreationProperties ();
		var redirectedPage = new Page (viewingSession.GetDocument (), page.ZeroBasedPageNumber);

		string viewingSessionPropertiesDistinguisher = viewingSessionProperties.GetUniqueName();
		string scaledPageGroupNameFormat = ConstructUniqueGroupName (scaledPageGroupName, viewingSessionPropertiesDistinguisher);
		// The distinguisher is appended before formatting, so the placeholders are filled last;
		// scale 0.5 as png with distinguisher d1 gives "ScaledPage_0.5.png_d1".
		string uniqueScaledPageGroupName = string.Format (scaledPageGroupNameFormat, scale, requestedFileType);
		return ReadOrCreateCachedResult (viewingSession, page.ZeroBasedPageNumber, uniqueScaledPageGroupName, true, () => {
			// Scaled output is always derived from the PNG intermediate page, whatever the
			// requested output type.
			BeginMakingIntermediatePagesAvailable (viewingSession, "png", redirectedPage.ZeroBasedPageNumber);
			string intermediatePageFileName = MakeIntermediatePageAvailable (redirectedPage, viewingSession, "png", maxTimeAlarm, false);
			return serviceLocator.PccRasterConversionService.RequestScaledPage (intermediatePageFileName, redirectedPage, scale, viewingSessionProperties, requestedFileType, maxTimeAlarm);
		});
	}

	/// <summary>
	/// Works like GetScaledPage but for a rectangle at a scale; only jpeg and png tiles are
	/// accepted, and each combination of arguments is cached on its own.
	/// </summary>
	public Stream GetTile(ViewingSession viewingSession, int zeroBasedPageNumber, double scale, int x, int y, int width, int height, string requestedFileType)
	{
		long maxTimeAlarm = ApiV1.PageInteractiveTimeoutAlarm;
		if ("jpeg" != requestedFileType && "png" != requestedFileType) {
			viewingSession.ReportError ("InvalidContentType", 100);
			throw new ArgumentException ("Unacceptable value: " + requestedFileType, "requestedFileType");
		}
		ViewingSessionProperties viewingSessionProperties = viewingSession.GetCreationProperties ();
		var redirectedPage = new Page(viewingSession.GetDocument(), zeroBasedPageNumber);

		string viewingSessionPropertiesDistinguisher = viewingSessionProperties.GetUniqueName();
		string tileGroupNameFormat = ConstructUniqueGroupName (tileGroupName, viewingSessionPropertiesDistinguisher);
		// For example scale 1, x 0, y 256, width 256, height 256 as jpeg gives
		// "ScaledTile_1_0_256_256_256.jpeg" followed by the distinguisher.
		string uniqueTileGroupName = string.Format (tileGroupNameFormat, scale, x, y, width, height, requestedFileType);
		return ReadOrCreateCachedResult (viewingSession, zeroBasedPageNumber, uniqueTileGroupName, true, () => {
			BeginMakingIntermediatePagesAvailable (viewingSession, "png", redirectedPage.ZeroBasedPageNumber);
			string intermediatePageFileName = MakeIntermediatePageAvailable (redirectedPage, viewingSession, "png", maxTimeAlarm, false);
			return serviceLocator.PccRasterConversionService.RequestScaledTile (intermediatePageFileName, redirectedPage, scale, x, y, width, height, viewingSessionProperties,requestedFileType, maxTimeAlarm);
		});
	}

	/// <summary>
	/// Produces a thumbnail that fits inside width by height. The branch depends on the conversion
	/// service chosen for the document, and page size comes from attributes that already exist when
	/// possible. Password and page-limit failures become EndUserExceptions; other failures are
	/// reported as ThumbnailConvertFailed and rethrown.
	/// </summary>
	public Stream GetThumbnail(ViewingSession viewingSession, int zeroBasedPageNumber, int width, int height, string requestedFileType)
	{
		string intermediateExtension;
		if ("jpeg" != requestedFileType && "png" != requestedFileType) {
			viewingSession.ReportError("InvalidContentType", 100);
			throw new ArgumentException ("Unacceptable value: " + requestedFileType, "requestedFileType");
		}
		var page = new Page(viewingSession.Id, zeroBasedPageNumber);

		ViewingSessionProperties viewingSessionProperties = viewingSession.GetCreationProperties ();
		var redirectedPage = new Page (viewingSession.GetDocument (), zeroBasedPageNumber);
		MiveNia.IPccBaseConversionService conversionServiceInterface = GetConversionServiceInterface (viewingSession, requestedFileType, out intermediateExtension);

		string viewingSessionPropertiesDistinguisher = viewingSessionProperties.GetUniqueName();
		long maxTimeAlarm = ApiV1.PageInteractiveTimeoutAlarm;
		try
		{
			// A PDF-service document with no intermediate extension is thumbnailed straight from
			// the source file.
			if (conversionServiceInterface is PccPdfConversionService && String.IsNullOrEmpty(intermediateExtension))
			{

				string sourceDocumentFileName = documentFileRepository.MakeSourceDocumentAvailable (viewingSession.GetDocument (), maxTimeAlarm);

				var attributes = GetExistingPageAttributes (viewingSession, zeroBasedPageNumber, new []{"svg", "svga", "svgb", "png" });

				if (String.IsNullOrEmpty (attributes))
				{
					// Falls back to generating attributes in the session's preferred SVG type when
					// no cached attributes exist for any listed type.
					attributes = GetPageAttributes (viewingSession, zeroBasedPageNumber, viewingSession.PreferredSvgType);
				}

				var pageAttributes = JsonConvert.DeserializeObject<MiveNia.PageAttributes> (attributes);
				int imageWidth = pageAttributes.imageWidth;
				int imageHeight = pageAttributes.imageHeight;
				double scaleToFitWidth = (double)width / imageWidth;
				double scaleToFitHeight = (double)height / imageHeight;
				// The constraining side sets the thumbnail size: for a 200 by 200 box and a 1000
				// by 2000 page, width ratio 0.2 exceeds height ratio 0.1, so height 200 is used.
				int adjustedThumbnailSize = scaleToFitWidth <= scaleToFitHeight ? width : height;

				string thumbnailPageGroupNameFormat = ConstructUniqueGroupName (thumbnailPageGroupName, viewingSessionPropertiesDistinguisher);
				// Thumbnails are cached by size and type only, so different boxes that resolve to
				// the same constraining size share one entry.
				string uniqueThumbnailPageGroupName = string.Format (thumbnailPageGroupNameFormat, adjustedThumbnailSize, requestedFileType);
				return ReadOrCreateCachedResult (viewingSession, zeroBasedPageNumber, uniqueThumbnailPageGroupName, true, () => {
					return serviceLocator.PccPdfConversionService.RequestThumbnailPage (sourceDocumentFileName, redirectedPage, viewingSessionProperties, adjustedThumbnailSize, requestedFileType, false, maxTimeAlarm);
				});
			}
			else if (conversionServiceInterface is PccRasterConversionService)
			{
				var attributes = GetExistingPageAttributes (viewingSession, zeroBasedPageNumber, new []{"svg", "svga", "svgb", "png" });
				if (String.IsNullOrEmpty (attributes))
				{
					attributes = GetPageAttributes (viewingSession, zeroBasedPageNumber, "png");
				}

				var pageAttributes = JsonConvert.DeserializeObject<MiveNia.PageAttributes> (attributes);
				int imageWidth = pageAttributes.imageWidth;
				int imageHeight = pageAttributes.imageHeight;
				double scaleToFitWidth = (double)width / imageWidth;
				double scaleToFitHeight = (double)height / imageHeight;

				// Raster thumbnails use the smaller ratio as a scale; with the example above that
				// is 0.1, then GetScaledPage renders and caches it.
				double adjustedThumbnailScale =  scaleToFitWidth <= scaleToFitHeight ? scaleToFitWidth : scaleToFitHeight;

				return GetScaledPage(viewingSession.GetPage(zeroBasedPageNumber), adjustedThumbnailScale, requestedFileType);
			}
			else if (conversionServiceInterface is PccVectorConversionService)
			{
				// Only PNG attributes are looked up for vector documents before falling back to
				// generating them.
				var attributes = GetExistingPageAttributes (viewingSession, zeroBasedPageNumber, new []{"png" });
				if (String.IsNullOrEmpty (attributes))
				{
					attributes = GetPageAttributes (viewingSession, zeroBasedPageNumber, "png");
				}

				var pageAttributes = JsonConvert.DeserializeObject<MiveNia.PageAttributes> (attributes);
				int imageWidth = pageAttributes.imageWidth;
				int imageHeight = pageAttributes.imageHeight;
				double scaleToFitWidth = (double)width / imageWidth;
				double scaleToFitHeight = (double)height / imageHeight;

				double adjustedThumbnailScale =  scaleToFitWidth <= scaleToFitHeight ? scaleToFitWidth : scaleToFitHeight;

				return GetScaledPage(viewingSession.GetPage(zeroBasedPageNumber), adjustedThumbnailScale, requestedFileType);
			}
			else
			{
				// Covers the remaining choices, such as the PDF-based service with a non-empty
				// intermediate extension, where the thumbnail is drawn from an intermediate file
				// rather than the source.
				var pageAttributes = JsonConvert.DeserializeObject<MiveNia.PageAttributes> (GetPageAttributes (viewingSession, zeroBasedPageNumber, viewingSession.PreferredSvgType));
				int imageWidth = pageAttributes.imageWidth;
				int imageHeight = pageAttributes.imageHeight;
				double scaleToFitWidth = (double)width / imageWidth;
				double scaleToFitHeight = (double)height / imageHeight;
				int adjustedThumbnailSize = scaleToFitWidth <= scaleToFitHeight ? width : height;

				string thumbnailPageGroupNameFormat = ConstructUniqueGroupName (thumbnailPageGroupName, viewingSessionPropertiesDistinguisher);
				string uniqueThumbnailPageGroupName = string.Format (thumbnailPageGroupNameFormat, adjustedThumbnailSize, requestedFileType);
				return ReadOrCreateCachedResult (viewingSession, zeroBasedPageNumber, uniqueThumbnailPageGroupName, true, () => {
					bool downsample = true;
					string intermediateFileName;
					string extension = documentFileRepository.ReadFileExtension(redirectedPage.Document.DocumentID);

					// HTML and email sources use their whole intermediate document, while other
					// sources use the per-page intermediate file.
					if (serviceLocator.PccHtmlConversionService.CanSupportDocumentType (extension))
					{
						intermediateFileName = serviceLocator.PccHtmlConversionService.GetIntermediateDocumentFileName(redirectedPage.Document, viewingSessionProperties, intermediateExtension, viewingSession.PreferredSvgType);
						downsample = false; // The html conversion does the work of downsampling.
					}
					else if (serviceLocator.PccEmailConversionService.CanSupportDocumentType(extension))
					{
						intermediateFileName = serviceLocator.PccEmailConversionService.GetIntermediateDocumentFileName(redirectedPage.Document, viewingSessionProperties, intermediateExtension, viewingSession.PreferredSvgType);
						downsample = false; // The email conversion does the work of downsampling.
					}
					else
					{
						intermediateFileName
							= serviceLocator.PccDocumentConversionService.GetIntermediatePageFileName (redirectedPage,
								viewingSessionProperties,
								intermediateExtension, viewingSession.PreferredSvgType);
						// If the normal per-page intermediate is not present yet, the alternate
						// page file name is used instead.
						if (!FileUtility.FileIsAvailable (intermediateFileName)) {
							intermediateFileName
								= serviceLocator.PccDocumentConversionService.GetAlternateIntermediatePageFileName (redirectedPage,
									viewingSessionProperties,
									intermediateExtension);
						}
					}

					// Downsampling is requested only for the per-page intermediate path; the two
					// document paths set it to false.
					return serviceLocator.PccPdfConversionService.RequestThumbnailPage (intermediateFileName, redirectedPage, viewingSessionProperties, adjustedThumbnailSize, requestedFileType, downsample, maxTimeAlarm);
				});

			}
		}
		catch (PasswordProtectedDocumentException)
		{
			var abortNorificatiomParameters = new DocumentAbortedNotificationParameters
				{
					endUserMessage = "Document requires a password",
					httpStatus = 480,
					drarivanErrorNumber = EndUserException.DocumentRequiresAPassword
				};
			viewingSessionPropertiesRepository.ErrorViewingSession(viewingSession.Id, abortNorificatiomParameters);
			// ReportError is called here in addition to marking the session errored, unlike in
			// GetDocumentAttributes_PageCount.
			viewingSession.ReportError("DocumentRequiresAPassword", 100);
			throw new EndUserException(
				abortNorificatiomParameters.endUserMessage,
				abortNorificatiomParameters.httpStatus,
				abortNorificatiomParameters.drarivanErrorNumber);
		}
		catch (TooManyPagesInSourceDocumentException)
		{
			var abortNorificatiomParameters = new DocumentAbortedNotificationParameters
				{
				errorCode = TooManyPagesInSourceDocumentException.ErrorCode,
				httpStatus = 480
				};
			viewingSessionPropertiesRepository.ErrorViewingSession(viewingSession.Id, abortNorificatiomParameters);
			viewingSession.ReportError(TooManyPagesInSourceDocumentException.ErrorCode, 100); 
			throw new EndUserException(
				abortNorificatiomParameters.httpStatus,
				new Service.Domain.Error { ErrorCode = TooManyPagesInSourceDocumentException.ErrorCode });
		}
		catch (Exception)
		{
			// The EndUserExceptions thrown by the two catch blocks above are not caught here,
			// since C# does not route an exception thrown in one catch block to its sibling
			// catches.
			viewingSession.ReportError("ThumbnailConvertFailed", 60);
			throw;
		}

	}

	/// <summary>
	/// Removes a served SVG page from the cache only when the request is SVG and the session's
	/// serverCaching is exactly "none"; every other case just logs and returns.
	/// </summary>
	public void CleanUpIntermediateSvgCacheObjects (ViewingSessionPage page, string extension)
	{
		if (!Service.Infrastructure.ContentType.IsSvg (extension) ||
		    page.ViewingSession.GetCreationProperties ().serverCaching != "none") {
			logger.Info ("Not Cleaning up Svg");
			return;
		}
		logger.Info ("Requesting Cleanup of svg");
		DateTime currentTime = DateTime.UtcNow;
		// Remaining milliseconds until the page alarm, which is negative once the alarm has
		// passed.
		int maxTimeOut = (int) (ApiV1.PageInteractiveTimeoutAlarm - (long) (currentTime - new DateTime (2013, 1, 1)).TotalMilliseconds);
		RemovePageCacheAndSignal(page, extension, maxTimeOut);
	}

	/// <summary>
	/// Chooses a page-count source by the redirected document's file extension, tested in order:
	/// PDF, HTML, raster, vector, email, and otherwise document conversion. The count is cached per
	/// document and properties, and the result is JSON with pageCount and pageCountConfidence, plus
	/// sheets for the last branch.
	/// </summary>
	public string GetDocumentAttributes_PageCount(ViewingSession viewingSession, int desiredPageCountConfidence, long maxTimeAlarm)
	{
		// Only 0 to 100 inclusive are accepted; the value is otherwise not used, since every
		// branch below reports confidence 100.
		if (desiredPageCountConfidence < 0 || desiredPageCountConfidence > 100) {
			throw new ArgumentException ("Value must be between 0 and 100, inclusive.", "desiredPageCountConfidence");
		}

		int pageCount = -1;
		int pageCountConfidence = -1;
		var viewingSessionProperties = viewingSession.GetCreationProperties ();
		var redirectedDocument = documentFileRepository.GetRedirectedDocument (viewingSession.Id);
		string viewingSessionPropertiesDistinguisher = viewingSessionProperties.GetUniqueName();
		string uniquePageCountGroupName = ConstructUniqueGroupName (actualPageCountGroupName, viewingSessionPropertiesDistinguisher);
		logger.Trace ("Checking for cached actual page count @ {0}.{1}", redirectedDocument.DocumentID, uniquePageCountGroupName);
		// Reads an existing count early; each branch below still passes through its ReadOrCreate
		// helper, which returns the same cached value without recomputing it.
		if (serviceLocator.GroupStateRepository.StringIsAvailable (redirectedDocument, uniquePageCountGroupName)) {
			logger.Trace ("Returning cached actual page count");
			pageCount = Convert.ToInt32 (serviceLocator.GroupStateRepository.ReadString (redirectedDocument, uniquePageCountGroupName, timeoutInMillisecondsIfAnotherThreadSignaledAnExecutionForTheSameDataPendingCache: 0, throwIfNotAvailable: null));
			pageCountConfidence = 100;
		}

		String sheets = null;

		// Lower-casing makes the extension tests and the statistics keys case-insensitive, so
		// "PDF" matches "pdf".
		string documentFileExtension = documentFileRepository.ReadFileExtension(redirectedDocument.DocumentID).ToLower();
		if (documentFileExtension == "pdf") 
		{     
			// The PDF branch asks the PDF service for attributes of the source file, records the
			// count as a statistics sample and, if sending is enabled, as a histogram.
			pageCount =  ReadOrCreateInt (redirectedDocument, uniquePageCountGroupName, () => 
			{
					logger.Trace ("Storing PDFCS-computed actual page count");
					string fileName = documentFileRepository.MakeSourceDocumentAvailable (redirectedDocument, maxTimeAlarm);

						var response = JsonConvert.DeserializeObject<PdfConversionDocumentAttributesResponse> (serviceLocator.PccPdfConversionService.RequestDocumentAttributes (fileName, viewingSessionProperties, maxTimeAlarm));

					serviceLocator.StatisticsRepository.AddSample ("PageCount|SourceDocument|" + documentFileExtension.ToLowerInvariant (), response.data.pageCount);
					if (serviceLocator.StatisticsRepository.SendingIsEnabled) {
						serviceLocator.StatisticsRepository.SendHistogram (string.Format ("Viewing.DocumentPageCount.{0}", documentFileExtension.ToLowerInvariant()), response.data.pageCount);
					}
					return response.data.pageCount;
			});

			pageCountConfidence = 100;
		} 
		else if (serviceLocator.PccHtmlConversionService.CanSupportDocumentType (documentFileExtension)) 
		{
			pageCount =  ReadOrCreateInt (redirectedDocument, uniquePageCountGroupName, () => 
			{
					logger.Trace ("Storing PDFCS-computed actual page count");
					// HTML sources need their intermediate PDF first, so SVGB generation is
					// started and the code polls for that file before asking the PDF service for
					// its attributes.
					BeginMakingIntermediatePagesAvailable (viewingSession, "svgb", 0);

					string fileName = serviceLocator.PccHtmlConversionService.GetIntermediateDocumentFileName (redirectedDocument, viewingSessionProperties,"pdf", "svgb");
					// The cancel callback throws if the session is stopped or errored, which ends
					// the wait early.
					WaitForIntermediateFile(fileName, maxTimeAlarm, () => { viewingSessionPropertiesRepository.ThrowIfViewingSessionIsStoppedOrErrored(redirectedDocument.DocumentID);});
					var response = JsonConvert.DeserializeObject<PdfConversionDocumentAttributesResponse> (serviceLocator.PccPdfConversionService.RequestDocumentAttributes (fileName, viewingSessionProperties, maxTimeAlarm));

					serviceLocator.StatisticsRepository.AddSample ("PageCount|SourceDocument|" + documentFileExtension.ToLowerInvariant (), response.data.pageCount);
					if (serviceLocator.StatisticsRepository.SendingIsEnabled) {
						serviceLocator.StatisticsRepository.SendHistogram (
							string.Format ("Viewing.DocumentPageCount.{0}", documentFileExtension.ToLowerInvariant ()), response.data.pageCount);
					}
					return response.data.pageCount;
			});

			pageCountConfidence = 100;
		}
		else if (serviceLocator.PccRasterConversionService.CanSupportDocumentType(documentFileExtension)) 
		{
			pageCount =  ReadOrCreateInt (redirectedDocument, uniquePageCountGroupName, () => 
			{
					logger.Trace ("Storing RCS-computed actual page count");
					string fileName = documentFileRepository.MakeSourceDocumentAvailable (redirectedDocument, maxTimeAlarm);

					var response = JsonConvert.DeserializeObject<RasterConversionDocumentAttributesResponse> (serviceLocator.PccRasterConversionService.RequestDocumentAttributes (fileName, viewingSessionProperties, maxTimeAlarm));

					serviceLocator.StatisticsRepository.AddSample ("PageCount|SourceDocument|" + documentFileExtension.ToLowerInvariant (), response.data.pageCount);
					if (serviceLocator.StatisticsRepository.SendingIsEnabled) {
						serviceLocator.StatisticsRepository.SendHistogram (string.Format ("Viewing.DocumentPageCount.{0}", documentFileExtension.ToLowerInvariant()), response.data.pageCount);
					}
					return response.data.pageCount;
			});

			pageCountConfidence = 100;			
		} 
		else if (serviceLocator.PccVectorConversionService.CanSupportDocumentType (documentFileExtension)) 
		{
			pageCount =  ReadOrCreateInt (redirectedDocument, uniquePageCountGroupName, () => 
			{
					logger.Trace ("Storing VCS-computed actual page count");
					string fileName = documentFileRepository.MakeSourceDocumentAvailable (redirectedDocument, maxTimeAlarm);

					var response = JsonConvert.DeserializeObject<VectorConversionDocumentAttributesResponse> (serviceLocator.PccVectorConversionService.RequestDocumentAttributes (fileName, viewingSessionProperties, maxTimeAlarm));

					serviceLocator.StatisticsRepository.AddSample ("PageCount|SourceDocument|" + documentFileExtension.ToLowerInvariant (), response.data.pageCount);
					if (serviceLocator.StatisticsRepository.SendingIsEnabled) {
						serviceLocator.StatisticsRepository.SendHistogram (
							string.Format ("Viewing.DocumentPageCount.{0}", documentFileExtension.ToLowerInvariant ()), response.data.pageCount);
					}
					return response.data.pageCount;
			});

			pageCountConfidence = 100;			
		}
		else if (serviceLocator.PccEmailConversionService.CanSupportDocumentType (documentFileExtension)) 
		{
			// Email sources follow the same intermediate-PDF path as HTML, using the email
			// service's intermediate document name.
			pageCount =  ReadOrCreateInt (redirectedDocument, uniquePageCountGroupName, () => 
			{
					logger.Trace ("Storing PDFCS-computed actual page count");
					BeginMakingIntermediatePagesAvailable (viewingSession, "svgb", 0);

					string fileName = serviceLocator.PccEmailConversionService.GetIntermediateDocumentFileName (redirectedDocument, viewingSessionProperties, "pdf", "svgb");

					WaitForIntermediateFile(fileName, maxTimeAlarm, () => { viewingSessionPropertiesRepository.ThrowIfViewingSessionIsStoppedOrErrored(redirectedDocument.DocumentID);});

					var response = JsonConvert.DeserializeObject<PdfConversionDocumentAttributesResponse> (serviceLocator.PccPdfConversionService.RequestDocumentAttributes (fileName, viewingSessionProperties, maxTimeAlarm));
					serviceLocator.StatisticsRepository.AddSample ("PageCount|SourceDocument|" + documentFileExtension.ToLowerInvariant (), response.data.pageCount);
					if (serviceLocator.StatisticsRepository.SendingIsEnabled) {
						serviceLocator.StatisticsRepository.SendHistogram (
							string.Format ("Viewing.DocumentPageCount.{0}", documentFileExtension.ToLowerInvariant ()), response.data.pageCount);
					}
					return response.data.pageCount;
			});

			pageCountConfidence = 100;
		}
		else 
		{
			// Document-conversion sources may report spreadsheet sheets, which are cached under
			// their own group next to the page count.
			string exchelSheetsGroupName;
			exchelSheetsGroupName = ConstructUniqueGroupName (excelSheetsGroupName, viewingSessionPropertiesDistinguisher);


			var documentAttributes = ReadOrCreateDcsDocumentAttributes (redirectedDocument, uniquePageCountGroupName, exchelSheetsGroupName, () => 
				{
					logger.Trace ("Storing DCS-computed actual page count");

					// Converts the absolute alarm into milliseconds left, used as the wait limit
					// for getting the session's conversion context.
					int timeRemaining = (int) (maxTimeAlarm - (long) (DateTime.UtcNow - new DateTime (2013, 1, 1)).TotalMilliseconds);
					DocumentConversionContext documentConversionContext = viewingSession.GetDocumentConversionContext (timeRemaining);

					var responseContent = serviceLocator.PccDocumentConversionService.RequestDocumentAttributes (documentConversionContext.contextId, viewingSession.GetDocument (), viewingSession.GetCreationProperties(), maxTimeAlarm);

					if (serviceLocator.StatisticsRepository.SendingIsEnabled) {
						serviceLocator.StatisticsRepository.SendHistogram (string.Format ("Viewing.DocumentPageCount.{0}", documentFileExtension.ToLowerInvariant()), responseContent.pageCount);
					}


					return responseContent;
				});

			pageCountConfidence = 100;

			// For example 3 pages with no sheets gives {"pageCount":3,"pageCountConfidence":100};
			// with sheets ,"sheets":[...] is inserted before the closing brace.
			sheets = "{\"pageCount\":" + documentAttributes.pageCount.ToString () + ",\"pageCountConfidence\":" + pageCountConfidence.ToString ();
			if (documentAttributes.sheets != null && documentAttributes.sheets.Length > 0) {
				sheets += ",\"sheets\":";
				sheets += Newtonsoft.Json.JsonConvert.SerializeObject(documentAttributes.sheets);
				
			}
			sheets +=  "}";
		}

		// The other branches leave sheets null, so the plain two-field JSON is built from
		// pageCount and pageCountConfidence here.
		if (String.IsNullOrEmpty (sheets)) {
			sheets = "{\"pageCount\":" + pageCount.ToString () + ",\"pageCountConfidence\":" + pageCountConfidence.ToString () + "}";
		}


		return sheets;
	}

	private MiveNia.Page GetRedirectedPage(MiveNia.Page notRedirectedPage)
	{
		// Keeps the page number and swaps the document for the repository's redirected document.
		return new Page (documentFileRepository.GetRedirectedDocument (notRedirectedPage.Document.DocumentID), notRedirectedPage.ZeroBasedPageNumber);
	}

	/// <summary>
	/// Returns a stream for one intermediate page, trying in order: the cached file, regeneration
	/// after an SVG cache removal, and then either create-or-wait for retryable pages or a bounded
	/// wait on background generation. The whole call is timed under
	/// "Time|InternalWorkflow|GetFullPage".
	/// </summary>
	private Stream GetIntermediatePage(ViewingSessionPage page, string extension, long maxTimeAlarm)
	{
		using (var intermediatePageTimer = PccHandler.Kernel.Get<IStatisticsTimer> ()) {
			intermediatePageTimer.Begin ("Time|InternalWorkflow|GetFullPage");

			ViewingSession viewingSession = page.ViewingSession;
			var viewingSessionProperties = viewingSession.GetCreationProperties ();
			string nonUniquePageGroupName = string.Format (intermediatePageGroupName, page.ZeroBasedPageNumber, extension);
			string viewingSessionPropertiesDistinguisher = viewingSessionProperties.GetUniqueName ();
			string pageGroupName = ConstructUniqueGroupName (nonUniquePageGroupName, viewingSessionPropertiesDistinguisher);
			var redirectedPage = new Page (viewingSession.GetDocument (), page.ZeroBasedPageNumber);
			// A zero timeout with no callback makes this a non-blocking cache probe that returns
			// null on a miss.
			Stream intermediateFileStream = serviceLocator.GroupStateRepository.OpenCachedResultFile (redirectedPage, pageGroupName, 0, null);
			if (intermediateFileStream != null) {
				return intermediateFileStream;
			}


			// When the SVG entry was removed on purpose, the page is rebuilt with skipWait true,
			// which allows the direct single-page PDF route in MakeIntermediatePageAvailable.
			if (VerifySvgCacheRemoved (page, extension)) {
				intermediateFileStream = ReadOrCreateCachedResult (viewingSession, page.ZeroBasedPageNumber, pageGroupName, ContentType.IsSvg (extension),
					() => {
						logger.Trace ("Requesting an alternate page.");
						return MakeIntermediatePageAvailable (redirectedPage, viewingSession, extension, maxTimeAlarm, true);
					});

				return intermediateFileStream;
			}

			// Pages that may be retried create or wait through ReadOrCreateCachedResult; the rest
			// only wait for the background strategy to publish the page.
			bool isEarlyGroup = page.MayBeRetried ();

			if (!isEarlyGroup) {
				logger.Trace ("The page is in the early enterprise=3 group or the first part of the late group.");
			}

			if (isEarlyGroup) {
				intermediateFileStream = ReadOrCreateCachedResult (viewingSession, page.ZeroBasedPageNumber, pageGroupName, ContentType.IsSvg (extension),
					() => {
						logger.Trace ("Requesting an alternate page.");
						BeginMakingIntermediatePagesAvailable (viewingSession, extension, redirectedPage.ZeroBasedPageNumber);
						return MakeIntermediatePageAvailable (redirectedPage, viewingSession, extension, maxTimeAlarm, false);
					});
			} else {
				// The user has been delayed for a while, so we won't use an alternate file if the document is being worked on by enterprise=3.
				logger.Trace ("Waiting on a page to be generated by enterprise=3");
				BeginMakingIntermediatePagesAvailable (viewingSession, extension, page.ZeroBasedPageNumber);
				try {
					DateTime currentTime = DateTime.UtcNow;
					// Milliseconds left before the alarm; below 1 the wait is not attempted and a
					// TimeoutException is thrown at once.
					int maxTimeOut = (int) (maxTimeAlarm - (long) (currentTime - new DateTime (2013, 1, 1)).TotalMilliseconds);
					if (maxTimeOut < 1) {
						throw new TimeoutException("Intermediate Page timed out for page " + redirectedPage.Document.DocumentID);
					}
					intermediateFileStream = serviceLocator.GroupStateRepository.OpenCachedResultFile (redirectedPage, pageGroupName, maxTimeOut,
						() => {
							// Called while waiting, so a failed page conversion or a stopped or
							// errored session ends the wait with an exception.
							page.ThrowIfFailed (extension);
							viewingSessionPropertiesRepository.ThrowIfViewingSessionIsStoppedOrErrored (redirectedPage.Document.DocumentID);
						});
				} catch (TimeoutException)
				{
					page.ViewingSession.ReportError("TimeoutWaitingForPage", 20);
					// Timeouts are reported on the session and counted in statistics before being
					// rethrown to the caller.
					PccHandler.Kernel.Get<IStatisticsRepository> ().SendCounter ("Counter.TimeoutWaitingForPage", 1);
					throw;
				}
			}
			return intermediateFileStream;
		}
	}

	/// <summary>
	/// Polls until the intermediate file or the alternate file is available, preferring the
	/// intermediate file when both exist. The do-while checks at least once even for a zero or
	/// negative timeout; with 1500 ms and a 100 ms delay it checks about fifteen times before
	/// returning null.
	/// </summary>
	private string WaitForIntermediateOrAlternatePage(string intermediateFileName, string alternateFileName, int timeout, int pollDelay)
	{
	    DateTime timeoutTime = DateTime.UtcNow.AddMilliseconds(timeout);

		do 
		{
			if (FileUtility.FileIsAvailable(intermediateFileName))
			{
				return intermediateFileName;
			}

			if (FileUtility.FileIsAvailable(alternateFileName))
			{
				return alternateFileName;
			}

			Thread.Sleep(pollDelay);
		} while (timeoutTime > DateTime.UtcNow);

        return null;
	}

	/// <summary>
	/// Returns a local file name for the page in the requested extension. With skipWait and SVG on
	/// a PDF-based service it first tries a direct single-page conversion. Otherwise it uses the
	/// normal intermediate file, waits briefly if background generation may already cover the page,
	/// and else creates an alternate page, falling back from SVG to PNG on failure. Throws
	/// TimeoutException if nothing appears before the alarm.
	/// </summary>
	private string MakeIntermediatePageAvailable(Page redirectedPage, ViewingSession viewingSession, string extension, long maxTimeAlarm, bool skipWait)
	{
        ViewingSessionProperties viewingSessionProperties = viewingSession.GetCreationProperties();
        
        string intermediateFileName = null;
		string intermediateExtension;

        // Passed to conversion services so they can get the actual page count only when needed.
        Func<int> getActualPageCountFunc = () => { return GetActualPageCount(redirectedPage.Document, viewingSession, maxTimeAlarm); };
        MiveNia.IPccBaseConversionService conversionServiceInterface = GetConversionServiceInterface (viewingSession, extension, out intermediateExtension);
	    string viewingSessionPropertiesDistinguisher = viewingSessionProperties.GetUniqueName();

		if (skipWait && conversionServiceInterface is PccPdfConversionService && ContentType.IsSvg(extension))
		{
			if (!string.IsNullOrEmpty(intermediateExtension)) 
			{
				// Whether this is one (or more) step PDFification, we don't know, so check to see if the intermediate page is available.
				string nonUniqueSiblingPageGroupName;
				bool documentIsSupportedImageType;
				string extensionForIntermediatePageGroup = documentFileRepository.ReadFileExtension (redirectedPage.Document.DocumentID).ToLower ();
				// When the document-conversion service handles the source, the sibling is a
				// per-page intermediate file; otherwise it is the whole intermediate document.
				// Page 2 with "pdf" gives "IntermediatePage_2.pdf" or "IntermediateDocument.pdf"
				// respectively.
				if (serviceLocator.PccDocumentConversionService.CanSupportDocumentType (extensionForIntermediatePageGroup))
				{
					nonUniqueSiblingPageGroupName
						= string.Format (intermediatePageGroupName, redirectedPage.ZeroBasedPageNumber, intermediateExtension);
					documentIsSupportedImageType = true;
				}
				else
				{
					nonUniqueSiblingPageGroupName = string.Format (intermediateDocumentGroupName, intermediateExtension);
					documentIsSupportedImageType = false;
				}
				string siblingPageGroupName = ConstructUniqueGroupName (nonUniqueSiblingPageGroupName,viewingSessionPropertiesDistinguisher);
				// The result is used as a file name, and the single-page request is made only when
				// that name is non-empty and the file is available.
				intermediateFileName = serviceLocator.GroupStateRepository.CachedResultFileExists(redirectedPage, siblingPageGroupName);
				if (!String.IsNullOrEmpty (intermediateFileName) && FileUtility.FileIsAvailable (intermediateFileName))
				{
					intermediateFileName = serviceLocator.PccPdfConversionService.RequestSinglePage(intermediateFileName, redirectedPage, viewingSession, extension, documentIsSupportedImageType, maxTimeAlarm, getActualPageCountFunc);

					if (!string.IsNullOrEmpty(intermediateFileName))
					{
						return intermediateFileName;
					}
				}
			}
			else
			{
				// A PDF source needs no intermediate, so the single page is requested straight
				// from the source file.
				string sourceDocumentName = documentFileRepository.MakeSourceDocumentAvailable (redirectedPage.Document, maxTimeAlarm);

				intermediateFileName = serviceLocator.PccPdfConversionService.RequestSinglePage (sourceDocumentName, redirectedPage, viewingSession, extension, false, maxTimeAlarm, getActualPageCountFunc);
				if (!string.IsNullOrEmpty (intermediateFileName))
				{
					return intermediateFileName;
				}
			}
		}

        // This is the file name the background strategy would produce, so an available file here
        // is returned with no further work.
        intermediateFileName = conversionServiceInterface.GetIntermediatePageFileName(redirectedPage, viewingSessionProperties, extension);

        if (FileUtility.FileIsAvailable(intermediateFileName))
        {
            return intermediateFileName;
        }

		bool weMightHaveMissedTheStartPageGroupPageCreation = viewingSession.HasPageBeenRequested (redirectedPage.ZeroBasedPageNumber);

		// For a page not requested before, scans this page and up to five earlier pages (i from 0
		// to 5). Reaching a page number below zero, or finding an earlier page's file, means
		// background generation may already be near this page. Page 3 checks 3, 2, 1, 0 and then
		// hits -1, so it sets the flag; page 10 with no files checks 10 to 5 and leaves it false.
		if (!weMightHaveMissedTheStartPageGroupPageCreation && !serviceLocator.PccDocumentConversionService.CanSupportDocumentType(extension))
		{
			for (int i = 0; i <= 5; i++) 
			{
				int pageNumberToCheck = redirectedPage.ZeroBasedPageNumber - i;
				if (pageNumberToCheck < 0)
				{
					weMightHaveMissedTheStartPageGroupPageCreation = true;
					break;
				}
				var page = new Page (redirectedPage.Document, pageNumberToCheck);
				if (File.Exists (conversionServiceInterface.GetIntermediatePageFileName (page, viewingSessionProperties, extension)))
				{
					weMightHaveMissedTheStartPageGroupPageCreation = true;
					break;
				}
			}
		}

		string alternateFileName = null;
        // Despite its name, this holds the alternate page file name, which is polled for and
        // checked below.
        string alternateFileExtension = conversionServiceInterface.GetAlternateIntermediatePageFileName(redirectedPage, viewingSessionProperties, extension);
        if (weMightHaveMissedTheStartPageGroupPageCreation)
        {
			// A short wait before creating anything: 3000 ms for page 0 and 1500 ms for other
			// pages, polling every 100 ms.
			int timeoutForPage0IsFirstImageRequest = redirectedPage.ZeroBasedPageNumber == 0 ? 3000 : 1500;
			alternateFileName = WaitForIntermediateOrAlternatePage(intermediateFileName, alternateFileExtension, timeoutForPage0IsFirstImageRequest, 100);
        }
        
        if (alternateFileName == null)
	    {
			//we need to create an alternate page

            string nonUniqueAlternateFileGroupName = string.Format(alternatePageGroupName, redirectedPage.ZeroBasedPageNumber, extension);
            string alternateFileGroupName = ConstructUniqueGroupName(nonUniqueAlternateFileGroupName, viewingSessionPropertiesDistinguisher);
            string alternateFileCreatingGroupName = alternateFileGroupName + creatingGroupNameSuffix;
            // Only the caller that wins the creating signal converts an alternate page; other
            // callers go straight to waiting for the result.
            if (serviceLocator.GroupStateRepository.SignalProperty(redirectedPage, alternateFileCreatingGroupName))
            {
                string sourceDocumentFileName = documentFileRepository.MakeSourceDocumentAvailable(redirectedPage.Document, maxTimeAlarm);
                Exception alternateCreationFailure = null;
                try
                {
                    MakeAlternatePageAvailable(sourceDocumentFileName, redirectedPage, viewingSession, extension, maxTimeAlarm);
                }
                catch (TimeoutException)
                {
                    viewingSession.ReportError("AlternatePageConvertTimeout", 10);
                    throw;
                }
                catch (PasswordProtectedDocumentException)
                {
                    viewingSession.ReportError("DocumentRequiresAPassword", 100);
                    throw new EndUserException("Document requires a password", 480, EndUserException.DocumentRequiresAPassword);
                }
                catch (TooManyPagesInSourceDocumentException)
                {
                    viewingSession.ReportError(TooManyPagesInSourceDocumentException.ErrorCode, 100);
                    throw new EndUserException(480,
                        new Service.Domain.Error { ErrorCode = TooManyPagesInSourceDocumentException.ErrorCode });
                }
                catch (Exception ex)
                {
                    // Any other failure during SVG creation retries the whole method for PNG; the
                    // PNG retry cannot reach this SVG fallback again because IsSvg is then false.
                    if (ContentType.IsSvg(extension))
                    {
                        logger.Info(ex, "Falling back from SVG to PNG page creation.");
                        return MakeIntermediatePageAvailable(redirectedPage, viewingSession, "png", maxTimeAlarm, skipWait);
                    }
                    alternateCreationFailure = ex;
                }

                // Creation that returned without leaving the alternate file counts as failure: SVG
                // falls back to PNG, and other types report and throw, carrying any caught
                // exception as the inner exception.
                if (!FileUtility.FileIsAvailable(alternateFileExtension))
                {
                    if (ContentType.IsSvg(extension))
                    {
                        logger.Info("Falling back from SVG to PNG page creation (missing file).");
                        return MakeIntermediatePageAvailable(redirectedPage, viewingSession, "png", maxTimeAlarm, skipWait);
                    }
                    viewingSession.ReportError("AlternatePageConvertFailed", 60);
                    throw new Exception("An alternate page was not created.", alternateCreationFailure);
                }
            }

            int maxTimeOut = (int)(maxTimeAlarm - (long)(DateTime.UtcNow - new DateTime(2013, 1, 1)).TotalMilliseconds);
            // Winners and non-winners both wait here until the alarm, polling every 500 ms, and
            // accept whichever of the two files appears first.
            alternateFileName = WaitForIntermediateOrAlternatePage(intermediateFileName, alternateFileExtension, maxTimeOut, 500);
	    }
        
        if (alternateFileName == null) 
		{
			viewingSession.ReportError("AlternatePageFailed", 10);
			throw new TimeoutException ();
		}

		return alternateFileName;
	}

	/// <summary>
	/// Builds an alternate page from the source document. Vector-capable content goes to the vector
	/// service. Other non-PDF content first gets a PDF through the document, HTML or email services
	/// and is then converted by the PDF service. PDF sources go to the PDF service directly.
	/// Content without SVG goes to the raster service. Raster output on watermarked sessions gets a
	/// further raster pass.
	/// </summary>
	private string MakeAlternatePageAvailable (string sourceDocumentFileName, Page redirectedPage, ViewingSession viewingSession, string requestedContentType, long maxTimeAlarm)
	{
		string alternateFileName = string.Empty;
		MiveNia.Document document = viewingSession.GetDocument ();
		ViewingSessionProperties viewingSessionProperties = viewingSession.GetCreationProperties ();
		Func<int> getActualPageCountFunc = () => { return GetActualPageCount(redirectedPage.Document, viewingSession, ApiV1.PageInteractiveTimeoutAlarm); };

		string documentFileExtension = documentFileRepository.ReadFileExtension(document.DocumentID).ToLower();
		string documentContentTypeString = GetAttributes_DocumentContentType (document, viewingSessionProperties);
		if (documentContentTypeString.ToLowerInvariant().Contains ("svg"))
		{
			if (serviceLocator.PccVectorConversionService.CanSupportDocumentType(documentFileExtension))
			{
				var contentsReference = documentFileRepository.MakeSourceDocumentContentsAvailable (document, ApiV1.PageInteractiveTimeoutAlarm);
				alternateFileName
					= serviceLocator.PccVectorConversionService.RequestAlternatePage (contentsReference,
						redirectedPage, viewingSession,
						requestedContentType, ApiV1.PageInteractiveTimeoutAlarm,
						getActualPageCountFunc);
			}
			else if (documentFileExtension != "pdf") 
			{
				// Only the HTML and email paths clear this flag, since they hand over a
				// whole-document PDF rather than a single-page PDF.
				bool maySkipProcessingPage = true;
				if (serviceLocator.PccDocumentConversionService.CanSupportDocumentType(documentFileExtension))
				{
					int timeRemaining = (int) (maxTimeAlarm - (long) (DateTime.UtcNow - new DateTime (2013, 1, 1)).TotalMilliseconds);
					DocumentConversionContext documentConversionContext = 
						viewingSession.GetDocumentConversionContext (timeRemaining);
					string pdfFileName = serviceLocator.PccDocumentConversionService.GetAlternateIntermediatePageFileName(redirectedPage, viewingSessionProperties, "pdf");
					// A per-page PDF that already exists is reused instead of requesting it again
					// from the document-conversion service.
					if (FileUtility.FileIsAvailable(pdfFileName))
					{
						alternateFileName = pdfFileName;
					}
					else
					{
						alternateFileName = serviceLocator.PccDocumentConversionService.RequestAlternatePage(documentConversionContext.contextId, redirectedPage, viewingSessionProperties, "pdf", ApiV1.PageInteractiveTimeoutAlarm);
					}
				}
				else if (serviceLocator.PccHtmlConversionService.CanSupportDocumentType(documentFileExtension))
				{
					alternateFileName = serviceLocator.PccHtmlConversionService.GetIntermediateDocumentFileName(document, viewingSessionProperties, "pdf", requestedContentType);
					WaitForIntermediateFile(alternateFileName, ApiV1.PageInteractiveTimeoutAlarm, () => { viewingSessionPropertiesRepository.ThrowIfViewingSessionIsStoppedOrErrored(redirectedPage.Document.DocumentID);});
					maySkipProcessingPage = false;
				}
				else if (serviceLocator.PccEmailConversionService.CanSupportDocumentType(documentFileExtension))
				{
					alternateFileName = serviceLocator.PccEmailConversionService.GetIntermediateDocumentFileName(document, viewingSessionProperties, "pdf", requestedContentType);
					WaitForIntermediateFile(alternateFileName, ApiV1.PageInteractiveTimeoutAlarm, () => { viewingSessionPropertiesRepository.ThrowIfViewingSessionIsStoppedOrErrored(redirectedPage.Document.DocumentID);});
					maySkipProcessingPage = false;
				}
				else
				{
					int timeRemaining = (int) (maxTimeAlarm - (long) (DateTime.UtcNow - new DateTime (2013, 1, 1)).TotalMilliseconds);
					DocumentConversionContext documentConversionContext = 
						viewingSession.GetDocumentConversionContext (timeRemaining);
					string pdfFileName = serviceLocator.PccDocumentConversionService.GetAlternateIntermediatePageFileName(redirectedPage, viewingSessionProperties, "pdf");
					if (FileUtility.FileIsAvailable(pdfFileName))
					{
						alternateFileName = pdfFileName;
					}
					else
					{
						alternateFileName = serviceLocator.PccDocumentConversionService.RequestAlternatePage(documentConversionContext.contextId, redirectedPage, viewingSessionProperties, "pdf", ApiV1.PageInteractiveTimeoutAlarm);
					}
				}

				// Converts the intermediate PDF file named above into the requested content type
				// for this page.
				alternateFileName = serviceLocator.PccPdfConversionService.RequestAlternatePage(alternateFileName, redirectedPage, viewingSession, requestedContentType, maySkipProcessingPage, ApiV1.PageInteractiveTimeoutAlarm, getActualPageCountFunc 
				                                                                               );
			}
			else
			{
				alternateFileName = serviceLocator.PccPdfConversionService.RequestAlternatePage (sourceDocumentFileName, redirectedPage, viewingSession, requestedContentType, false, ApiV1.PageInteractiveTimeoutAlarm, getActualPageCountFunc
				                                                                               );
			}

			// Watermarks are applied by a raster pass over the intermediate result whenever raster
			// output is requested.
			if (viewingSession.HasWatermarks && Service.Infrastructure.ContentType.IsRaster(requestedContentType)) 
			{
				alternateFileName = serviceLocator.PccRasterConversionService.RequestAlternatePage (alternateFileName,
					redirectedPage, viewingSession,
					requestedContentType, ApiV1.PageInteractiveTimeoutAlarm,
					PageSourceType.Intermediate,
					getActualPageCountFunc);
			}
		}
		else
		{
			alternateFileName = serviceLocator.PccRasterConversionService.RequestAlternatePage (sourceDocumentFileName, redirectedPage, viewingSession, requestedContentType, ApiV1.PageInteractiveTimeoutAlarm, PageSourceType.Original, getActualPageCountFunc);
		}
		return alternateFileName;
	} 

	/// <summary>
	/// Returns false when the session forces raster or the request is a non-SVG type. Otherwise it
	/// splits the cached DocumentContentType on commas and needs an exact "svg" token: "svg,raster"
	/// passes, while "svgb" alone does not.
	/// </summary>
	private bool CheckDocumentForSvgSupport(MiveNia.Document redirectedDocument, ViewingSessionProperties viewingSessionProperties, string requestedContentType)
	{
		if (viewingSessionProperties.render.html5.alwaysUseRaster || IsRasterContentRequested(requestedContentType))
		{
			return false;
		}

		string documentAttributesString = GetAttributes_DocumentContentType (redirectedDocument, viewingSessionProperties);
		if (JsonConvert.DeserializeObject<DocumentContentTypeAttributes> (documentAttributesString).DocumentContentType.Split (',').Contains ("svg")) 
		{ 
			return true;
		}
		return false;
	}

	/// <summary>
	/// Starts background generation for the page group that contains pageNumber, at most once per
	/// group and document, after any delay the session still has to wait out. Sources whose
	/// extension is in allowedClientFileFormats are left to the client and return early, which also
	/// skips the search-context start below.
	/// </summary>
	private void BeginMakingIntermediatePagesAvailable(ViewingSession viewingSession, string extension, int pageNumber)
	{
		int delayRemainingMilliseconds = viewingSession.GetDelayRemainingMilliseconds ();
		if (delayRemainingMilliseconds > 0)
		{
			System.Threading.Thread.Sleep (delayRemainingMilliseconds);
		}

		ViewingSessionProperties viewingSessionProperties = viewingSession.GetCreationProperties ();
		var document = viewingSession.GetDocument ();
		string documentFileExtension = documentFileRepository.ReadFileExtension (document.DocumentID).ToLowerInvariant ();

		if ( viewingSessionProperties.allowedClientFileFormats.Contains (documentFileExtension))
		{
			logger.Info ("The session is all prepared for client viewing. DocID: {0}", document.DocumentID);
			return;
		}
		string viewingSessionPropertiesDistinguisher = viewingSessionProperties.GetUniqueName();
		string nonUniqueIntermediateGenerationGroupName = intermediateGenerationGroupName + extension;
		string uniqueIntermediateGenerationGroupName = ConstructUniqueGroupName(nonUniqueIntermediateGenerationGroupName, viewingSessionPropertiesDistinguisher);

		// With countOfInitialPages 5, page 3 selects the start group for pages 0 to 4 with the
		// "StartPages_" prefix, and page 7 selects the rest from page 5 up to int.MaxValue.
		bool isStartPageGroup = pageNumber < viewingSessionProperties.countOfInitialPages;

		int firstPage = 0;
		int lastPage = int.MaxValue;
		if (isStartPageGroup) {
			uniqueIntermediateGenerationGroupName = intermediateGenerationStartPagesGroupName + uniqueIntermediateGenerationGroupName;
			lastPage = viewingSessionProperties.countOfInitialPages - 1;
		} else {
			firstPage = viewingSessionProperties.countOfInitialPages;
		}
		logger.Info ("GroupName: {0} DocID: {1}", uniqueIntermediateGenerationGroupName, document.DocumentID);
		// Only the first caller to signal this group name builds and starts a strategy; later
		// calls for the same group skip straight to the search check.
		if (serviceLocator.GroupStateRepository.SignalProperty (document, uniqueIntermediateGenerationGroupName)) {
			// The stop time is on the same epoch-millisecond scale as the other alarms, set
			// InternalOperationTimeout after now.
			long stopTime = (long) (DateTime.UtcNow - new DateTime (2013, 1, 1)).TotalMilliseconds + applicationConfig.InternalOperationTimeout;
			string documentContentType = GetAttributes_DocumentContentType (document, viewingSessionProperties).ToLowerInvariant();

			var context = new ConversionOptions
			{
				SourceExtension = documentFileExtension,
				TargetExtension = extension,
				FirstPage = firstPage,
				LastPage = lastPage,
				OnlyInitialPages = isStartPageGroup,
				StopTime = stopTime
			};

			IConversionStrategy strategy;
			// Strategy choice mirrors GetConversionServiceInterface: SVG-capable content goes by
			// extension to PDF, HTML, vector or email handling, anything else to the office task
			// chain, and content without SVG to raster.
			if (documentContentType.Contains ("svg"))
			{
				if (documentFileExtension == "pdf")
				{
					strategy = new PdfConversionStrategy(this, serviceLocator, documentFileRepository, applicationConfig, viewingSessionPropertiesRepository);
				}
				else if (serviceLocator.PccHtmlConversionService.CanSupportDocumentType(documentFileExtension))
				{
					strategy = new HtmlConversionStrategy(this, serviceLocator, documentFileRepository, applicationConfig);
				}
				else if (serviceLocator.PccVectorConversionService.CanSupportDocumentType(documentFileExtension))
				{
					strategy = new CadConversionStrategy(this, serviceLocator, documentFileRepository, applicationConfig, viewingSessionPropertiesRepository);
				}
				else if (serviceLocator.PccEmailConversionService.CanSupportDocumentType(documentFileExtension))
				{
					strategy = new EmailConversionStrategy(this, serviceLocator, documentFileRepository, applicationConfig);
				}
				else
				{
					// The office chain relies on a document conversion context, so its creation is
					// started before the strategy is built.
					viewingSession.CreateDocumentConversionContextIfNeededAsync();
					strategy = new OfficeConversionStrategy(
						new PageCountRequestTask(this, serviceLocator, documentFileRepository, applicationConfig),
						new PdfcsIntermediateOfficeConversionTask(this, serviceLocator, documentFileRepository, applicationConfig),
						new DocumentConversionTask(this, serviceLocator, documentFileRepository, viewingSessionPropertiesRepository),
						new RcsIntermediateConversionTask(this, serviceLocator, documentFileRepository, applicationConfig),
						new DocumentChangeCountTask(serviceLocator, viewingSessionPropertiesRepository),
						new DocumentChangesExtractionTask(serviceLocator, documentChangesRepository, viewingSessionPropertiesRepository));
				}
			}
			else
			{
				strategy = new RasterConversionStrategy(this, serviceLocator, documentFileRepository, applicationConfig);
			}
			strategy.Start (viewingSession, viewingSessionPropertiesDistinguisher, uniqueIntermediateGenerationGroupName, context);
		}

		if( viewingSession.GetCreationProperties().serverSideSearch == "enabled")
		{
			viewingSession.CreateSearchContextIfNeededAsync();
		}
	}

	/// <summary>
	/// Maps the document to a conversion service. SVG-capable vector sources use the vector
	/// service, other SVG-capable sources use the PDF service, with intermediate extension "pdf"
	/// when the source is not a PDF. Content without SVG uses the raster service. In both SVG
	/// cases, raster output on watermarked sessions switches to the raster service.
	/// </summary>
	private MiveNia.IPccBaseConversionService GetConversionServiceInterface(ViewingSession viewingSession, string extension, out string intermediateExtension)
	{
		var document = viewingSession.GetDocument ();
		ViewingSessionProperties viewingSessionProperties = viewingSession.GetCreationProperties ();
		string documentFileExtension = documentFileRepository.ReadFileExtension(document.DocumentID).ToLower();
		intermediateExtension = string.Empty;


		string documentContentTypeString = GetAttributes_DocumentContentType (document, viewingSessionProperties);
		MiveNia.IPccBaseConversionService conversionServiceInterface = null;
		if (documentContentTypeString.ToLowerInvariant().Contains ("svg"))
		{
			if (serviceLocator.PccVectorConversionService.CanSupportDocumentType(documentFileExtension))
			{
				if (viewingSession.HasWatermarks && ContentType.IsRaster(extension)) {
					conversionServiceInterface = serviceLocator.PccRasterConversionService;
				} else {
					conversionServiceInterface = serviceLocator.PccVectorConversionService;
				}
			}
			else
			{		
				if (viewingSession.HasWatermarks && ContentType.IsRaster(extension)) {
					conversionServiceInterface = serviceLocator.PccRasterConversionService;
				} else {
					conversionServiceInterface = serviceLocator.PccPdfConversionService;
				}
				if (documentFileExtension != "pdf") {
					intermediateExtension = "pdf";
				}
			}
		}
		else 
		{
			conversionServiceInterface = serviceLocator.PccRasterConversionService;
		}

		return conversionServiceInterface;
	}

	public string ConstructUniqueGroupName (string nonUniqueGroupName, string viewingSessionPropertiesDistinguisher)
	{
		// For example "ActualPageCount" with distinguisher d1 gives "ActualPageCount_d1".
		return nonUniqueGroupName + "_" + viewingSessionPropertiesDistinguisher;
	}

	public string ConstructUniqueActualPageCountGroupName(string viewingSessionPropertiesDistinguisher)
	{
		return ConstructUniqueGroupName(actualPageCountGroupName, viewingSessionPropertiesDistinguisher);
	}

	/// <summary>
	/// Publishes an intermediate file made by a strategy: a null page number stores it as the whole
	/// intermediate document, otherwise as that page. Only the first caller to signal creation
	/// copies, and the copy runs in the background.
	/// </summary>
	public void CopyIntermediateFileToGroupState(ViewingSession viewingSession, string intermediateFileName, int? pageNumber, ViewingSessionProperties viewingSessionProperties, string extension)
	{

		var redirectedDocument = viewingSession.GetDocument();

		string nonUniqueIntermediatePageGroupName;
		if (pageNumber == null)
		{
		    nonUniqueIntermediatePageGroupName = string.Format(intermediateDocumentGroupName, extension);
		}
		else
		{
			nonUniqueIntermediatePageGroupName = string.Format(intermediatePageGroupName, pageNumber, extension);
		}
		string viewingSessionPropertiesDistinguisher = viewingSessionProperties.GetUniqueName();
		string uniqueIntermediatePageGroupName = ConstructUniqueGroupName(nonUniqueIntermediatePageGroupName, viewingSessionPropertiesDistinguisher);

		// The local file is deleted after copying only for SVG extensions.
		CreateCachedResult(viewingSession, pageNumber, uniqueIntermediatePageGroupName, ContentType.IsSvg(extension),
			() =>
			{
				string pageInfo = !pageNumber.HasValue ? "" : string.Format(" pageNumber = {0},", pageNumber);
				logger.Trace("Page is being copied to group state: DocumentId = {0},{1} extension = {2}", redirectedDocument.DocumentID, pageInfo, extension);
				return intermediateFileName;
			});
	}

	/// <summary>
	/// Polls every 100 ms until the file exists or the absolute alarm passes, calling
	/// checkForCancel between polls so it can abort by throwing. After the alarm a positive value
	/// throws TimeoutException; an alarm of zero or less returns without error. If the alarm has
	/// already passed on entry, the file is not checked at all.
	/// </summary>
	public void WaitForIntermediateFile(string intermediateFileName, long maxTimeAlarm, Action checkForCancel)
	{
		long currentTime = (long)(DateTime.UtcNow - new DateTime(2013, 1, 1)).TotalMilliseconds;

		while (currentTime < maxTimeAlarm)
		{
			if (File.Exists(intermediateFileName))
			{
				return;
			}

			// Allow for different classes to do different work while waiting.
			if (checkForCancel != null)
			{
				checkForCancel();
			}

			Thread.Sleep(100);

			currentTime = (long)(DateTime.UtcNow - new DateTime(2013, 1, 1)).TotalMilliseconds;
		}

		if (maxTimeAlarm > 0)
		{
			throw new TimeoutException("Timeout error, waiting for intermediate file '" + intermediateFileName + "'");
		}
	}

	private bool CheckUserAgentForSvgSupport(string userAgent, out string preferredSvgType)
	{
		// An empty or null preferred type from the user-agent parser means the browser gets no
		// SVG.
		preferredSvgType = Service.Infrastructure.UserAgentString.GetPreferredSvg(userAgent);
		
		if (String.IsNullOrEmpty(preferredSvgType)) 
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// Empty types count as not raster, and so does SVG; every other string counts as raster,
	/// including unknown ones. An exception from the SVG check is swallowed and also gives false.
	/// </summary>
	private bool IsRasterContentRequested(string requestedContentType)
	{
		try
		{
			if (String.IsNullOrEmpty(requestedContentType) || Service.Infrastructure.ContentType.IsSvg(requestedContentType))
			{
				return false;
			}
			return true;
		} 
		catch { }
		return false;
	}

	/// <summary>
	/// Returns the document-attributes JSON, created once per document and session properties from
	/// the source file. The source wait uses now plus DocumentInteractiveTimeout rather than the
	/// ApiV1 alarm.
	/// </summary>
	private string GetAttributes_DocumentContentType(MiveNia.Document redirectedDocument, ViewingSessionProperties viewingSessionProperties)
	{
		string viewingSessionPropertiesDistinguisher = viewingSessionProperties.GetUniqueName();
		string nonUniqueDocumentContentTypeGroupName = documentContentTypeGroupName;
		string uniqueDocumentContentTypeGroupName = ConstructUniqueGroupName(nonUniqueDocumentContentTypeGroupName, viewingSessionPropertiesDistinguisher);
		long currentTime = (long)(DateTime.UtcNow - new DateTime(2013, 1, 1)).TotalMilliseconds;
		long maxTimeAlarm = currentTime + applicationConfig.DocumentInteractiveTimeout;

		return ReadOrCreateString(redirectedDocument, uniqueDocumentContentTypeGroupName, () => {
			string fileName = documentFileRepository.MakeSourceDocumentAvailable(redirectedDocument, maxTimeAlarm);
			return documentAttributesCreator.CreateDocumentAttributes(fileName);
		});
	}
		

	/// <summary>
	/// Copies synchronously under the caller's thread; a failed delete of the input file is logged
	/// as a warning and does not fail the copy.
	/// </summary>
	private void CopyFileToGroupState(MiveNia.Document redirectedDocument, string fileName, string groupStateName, bool deleteInputFileAfterCopying)
	{
		using (Stream documentAttributesDataStream = new FileStream (fileName, FileMode.Open, FileAccess.Read, FileShare.Read))
		{
			serviceLocator.GroupStateRepository.WriteCachedResultFile(redirectedDocument, groupStateName, documentAttributesDataStream);
		}

		if(deleteInputFileAfterCopying)
		{
			try 
			{
				File.Delete (fileName);
			}
			catch(Exception ex) {
				logger.Warn (ex, "Unable to delete a temporary file.");
			}
		}
	}

	/// <summary>
	/// Shared create-once pattern: read without waiting, then whoever wins the creating signal
	/// computes and stores the value, while others wait up to DocumentInteractiveTimeout, aborting
	/// if the session stops or errors. A failure in createResult propagates to the caller.
	/// </summary>
	private string ReadOrCreateString (MiveNia.Document redirectedDocument, string groupName, Func<string> createResult)
	{
		string result = serviceLocator.GroupStateRepository.ReadString (redirectedDocument, groupName, timeoutInMillisecondsIfAnotherThreadSignaledAnExecutionForTheSameDataPendingCache: 0, throwIfNotAvailable: null);
		if (result != null) {
			return result;
		}
		string creatingGroupName = groupName + creatingGroupNameSuffix;
		if (serviceLocator.GroupStateRepository.SignalProperty (redirectedDocument, creatingGroupName)) 
		{
			result = createResult ();
			// The winner returns its own computed value even if WriteStringIfNull leaves an
			// existing stored value in place.
			serviceLocator.GroupStateRepository.WriteStringIfNull (redirectedDocument, groupName, result);
		} 
		else 
		{
			int timeoutInMillisecondsIfAnotherThreadSignaledAnExecutionForTheSameDataPendingCache = applicationConfig.DocumentInteractiveTimeout;
			result = serviceLocator.GroupStateRepository.ReadString (redirectedDocument, groupName, timeoutInMillisecondsIfAnotherThreadSignaledAnExecutionForTheSameDataPendingCache,
                () => { viewingSessionPropertiesRepository.ThrowIfViewingSessionIsStoppedOrErrored (redirectedDocument.DocumentID); });
		}
		return result;
	}

	/// <summary>
	/// Integer form of ReadOrCreateString, stored as a decimal string. If the waiting read returns
	/// no string, int.Parse throws, so the caller sees an exception rather than a default.
	/// </summary>
	public int ReadOrCreateInt (MiveNia.Document redirectedDocument, string groupName, Func<int> createResult)
	{
		int result;
		string resultString = serviceLocator.GroupStateRepository.ReadString (redirectedDocument, groupName, timeoutInMillisecondsIfAnotherThreadSignaledAnExecutionForTheSameDataPendingCache: 0, throwIfNotAvailable: null);
		if (resultString != null) 
		{
			result = int.Parse(resultString);
			return result;
		}
		string creatingGroupName = groupName + creatingGroupNameSuffix;
		if (serviceLocator.GroupStateRepository.SignalProperty (redirectedDocument, creatingGroupName)) 
		{
			result = createResult ();
			serviceLocator.GroupStateRepository.WriteStringIfNull(redirectedDocument, groupName, result.ToString());
			return result;
		} 
		else 
		{
			int timeoutInMillisecondsIfAnotherThreadSignaledAnExecutionForTheSameDataPendingCache = applicationConfig.DocumentInteractiveTimeout;
			resultString = serviceLocator.GroupStateRepository.ReadString (redirectedDocument, groupName, timeoutInMillisecondsIfAnotherThreadSignaledAnExecutionForTheSameDataPendingCache,
                () => { viewingSessionPropertiesRepository.ThrowIfViewingSessionIsStoppedOrErrored (redirectedDocument.DocumentID); });
			result = int.Parse(resultString);
		}
		return result;
	}
/// <summary>
/// Create-once reader for document-conversion attributes, keeping the page count and spreadsheet
/// sheets in two groups; the page-count group alone decides whether the value exists.
/// </summary>
public Service.Domain.DocumentConversionDocumentAttributesContent ReadOrCreateDcsDocumentAttributes (MiveNia.Document redirectedDocument, string pageCountGroupName, string exchelSheetsGroupName, Func<Service.Domain.DocumentConversionDocumentAttributesContent> createResult)
{
		Service.Domain.DocumentConversionDocumentAttributesExcellSheetData[] excelSheets = null;
		string excelSheetsString = null;
		string resultString = serviceLocator.GroupStateRepository.ReadString (redirectedDocument, pageCountGroupName, timeoutInMillisecondsIfAnotherThreadSignaledAnExecutionForTheSameDataPendingCache: 0, throwIfNotAvailable: null);
		if (resultString != null) 
		{
			excelSheetsString = serviceLocator.GroupStateRepository.ReadString (redirectedDocument, exchelSheetsGroupName, timeoutInMillisecondsIfAnotherThreadSignaledAnExecutionForTheSameDataPendingCache: 0, throwIfNotAvailable: null);
			if (!String.IsNullOrEmpty (excelSheetsString)) {
				excelSheets = Newtonsoft.Json.JsonConvert.DeserializeObject<Service.Domain.DocumentConversionDocumentAttributesExcellSheetData[]> (excelSheetsString);
			}

			return new Service.Domain.DocumentConversionDocumentAttributesContent { pageCount = int.Parse (resultString), sheets = excelSheets };
		}
		string creatingGroupName = pageCountGroupName + creatingGroupNameSuffix;
		if (serviceLocator.GroupStateRepository.SignalProperty (redirectedDocument, creatingGroupName)) 
		{
			var apiResponse = createResult ();
			// Sheets are written before the page count, so a reader that sees the count can
			// already read the sheets; empty or null sheet arrays are not stored at all.
			if (apiResponse.sheets != null && apiResponse.sheets.Length > 0) {
				excelSheetsString = Newtonsoft.Json.JsonConvert.SerializeObject (apiResponse.sheets);
				serviceLocator.GroupStateRepository.WriteStringIfNull (redirectedDocument, exchelSheetsGroupName, excelSheetsString);
			}
			serviceLocator.GroupStateRepository.WriteStringIfNull(redirectedDocument, pageCountGroupName, apiResponse.pageCount.ToString());
			return apiResponse;
		} 
		else 
		{
			int timeoutInMillisecondsIfAnotherThreadSignaledAnExecutionForTheSameDataPendingCache = applicationConfig.DocumentInteractiveTimeout;
			resultString = serviceLocator.GroupStateRepository.ReadString (redirectedDocument, pageCountGroupName, timeoutInMillisecondsIfAnotherThreadSignaledAnExecutionForTheSameDataPendingCache,
                () => { viewingSessionPropertiesRepository.ThrowIfViewingSessionIsStoppedOrErrored (redirectedDocument.DocumentID); });


		    // The sheets read does not wait, because the page count that ended the wait above is
		    // written after them.
		    excelSheetsString = serviceLocator.GroupStateRepository.ReadString (redirectedDocument, exchelSheetsGroupName, timeoutInMillisecondsIfAnotherThreadSignaledAnExecutionForTheSameDataPendingCache: 0, throwIfNotAvailable: null);
		    if (!String.IsNullOrEmpty (excelSheetsString)) {
			    excelSheets = Newtonsoft.Json.JsonConvert.DeserializeObject<Service.Domain.DocumentConversionDocumentAttributesExcellSheetData[]> (excelSheetsString);
		    }

		}
		return new Service.Domain.DocumentConversionDocumentAttributesContent { pageCount = int.Parse (resultString), sheets = excelSheets };
	}

	/// <summary>
	/// Uploads a local file to page or document group state on a background task that is not
	/// awaited. The logging gid and task id are read on the calling thread first so the task's log
	/// entries share its context. Failures are logged and never reach the caller.
	/// </summary>
	private void CopyFileToGroupStateOnThread(ViewingSession viewingSession, int? zeroBasedPageNumber, string fileName, string groupStateName, bool deleteInputFileAfterCopying)
	{
		string gid = CommonCode.NlogExtensions.GetGid ();
		long taskId = CommonCode.NlogExtensions.GetTaskId ();
		var uploadTask = Task.Factory.StartNew(() => {
			ApiV1.InitializeGlobalTimers ();
			try{
				using (var uploadTimer = PccHandler.Kernel.Get<IStatisticsTimer> ()) {
					uploadTimer.Begin ("Time|InternalWorkflow|StorePageArtifact");
					string txt = String.Format("Copy file, {0}",fileName);
					CommonCode.NlogExtensions.BeginTask(logger, LogLevel.Info, txt ,taskId, 0, null, gid);

					uploadTimer.AssociateWithViewingSession (viewingSession);
					using (Stream documentStateDataStream = new FileStream (fileName, FileMode.Open, FileAccess.Read, FileShare.Read)) 
					{
						if (zeroBasedPageNumber != null) {
							var page = new Page(viewingSession.GetDocument(), (int)zeroBasedPageNumber);
							serviceLocator.GroupStateRepository.WriteCachedResultFile(page, groupStateName, documentStateDataStream);
						}
						else {
							var document = viewingSession.GetDocument();
							serviceLocator.GroupStateRepository.WriteCachedResultFile(document, groupStateName, documentStateDataStream);
						}
					}

					if(deleteInputFileAfterCopying)
					{
						try 
						{
							File.Delete (fileName);
						}
						catch(Exception ex) {
							logger.Warn (ex, "Unable to delete a temporary file.");
						}
					}
				}
			} catch(Exception ex)
			{
				string endMessage = string.Format("End: Failed to copy file '{0}' to group state '{1}'.", fileName, groupStateName);
				logger.Error(ex, endMessage);

			}
			CommonCode.NlogExtensions.EndTask(logger);

		});
	}

	/// <summary>
	/// Returns a stream for a cached page result. A cache hit is returned directly; the signal
	/// winner runs createResult and gets a stream on the local file while the upload runs in the
	/// background; other callers wait up to PageInteractiveTimeout for the upload, aborting if the
	/// session stops or errors.
	/// </summary>
	private Stream ReadOrCreateCachedResult(ViewingSession viewingSession, int zeroBasedPageNumber, string groupName, bool deleteInputFileAfterCopying, Func<string> createResult)
	{
		var page = new Page(viewingSession.GetDocument(), zeroBasedPageNumber);
		Stream result = serviceLocator.GroupStateRepository.OpenCachedResultFile(page, groupName, timeoutInMillisecondsIfAnotherThreadSignaledAnExecutionForTheSameDataPendingCache: 0, throwIfNotAvailable:  null);
		if (result != null) 
		{
			return result;
		}
		string creatingGroupName = groupName + creatingGroupNameSuffix;
		if (serviceLocator.GroupStateRepository.SignalProperty(page, creatingGroupName)) 
		{
			string fileName = createResult ();
			result = new FileStream (fileName, FileMode.Open, FileAccess.Read);
			CopyFileToGroupStateOnThread (viewingSession, zeroBasedPageNumber, fileName, groupName, deleteInputFileAfterCopying);
		} 
		else 
		{
			int timeoutInMillisecondsIfAnotherThreadSignaledAnExecutionForTheSameDataPendingCache = applicationConfig.PageInteractiveTimeout;
			result = serviceLocator.GroupStateRepository.OpenCachedResultFile (page, groupName, timeoutInMillisecondsIfAnotherThreadSignaledAnExecutionForTheSameDataPendingCache,
                () => { viewingSessionPropertiesRepository.ThrowIfViewingSessionIsStoppedOrErrored (page.Document.DocumentID); });
		}
		return result;
	}

	/// <summary>
	/// Create-only form of ReadOrCreateCachedResult for page or document groups: losers of the
	/// creating signal do nothing and return at once, and nothing is returned to the caller.
	/// </summary>
	private void CreateCachedResult(ViewingSession viewingSession, int? zeroBasedPageNumber, string groupName, bool deleteInputFileAfterCopying, Func<string> createResult)
	{
		string creatingGroupName = groupName + creatingGroupNameSuffix;
		if (zeroBasedPageNumber != null) 
		{
			var page = new Page (viewingSession.GetDocument (), (int) zeroBasedPageNumber);
			if (serviceLocator.GroupStateRepository.SignalProperty (page, creatingGroupName)) 
			{
				string fileName = createResult ();
				CopyFileToGroupStateOnThread (viewingSession, zeroBasedPageNumber, fileName, groupName, deleteInputFileAfterCopying);
			}
		} 
		else 
		{
			var document = viewingSession.GetDocument ();
			if (serviceLocator.GroupStateRepository.SignalProperty (document, creatingGroupName)) 
			{
				string fileName = createResult ();
				CopyFileToGroupStateOnThread (viewingSession, zeroBasedPageNumber, fileName, groupName, deleteInputFileAfterCopying);
			} 
		}
	}

	/// <summary>
	/// Page-level create-once string. Unlike the document form, waiters also stop if this page
	/// failed for the desired extension, and the wait uses PageInteractiveTimeout.
	/// </summary>
	private string ReadOrCreateString(ViewingSessionPage viewingSessionPage, string desiredExtension, Page redirectedPage, string groupName, Func<string> createResult)
	{
		string result = serviceLocator.GroupStateRepository.ReadString (redirectedPage, groupName, timeoutInMillisecondsIfAnotherThreadSignaledAnExecutionForTheSameDataPendingCache: 0, throwIfNotAvailable: null);
		if (result != null)
		{
			return result;
		}
		string creatingGroupName = groupName + creatingGroupNameSuffix;
		if (serviceLocator.GroupStateRepository.SignalProperty(redirectedPage, creatingGroupName)) 
		{
			result = createResult();
			serviceLocator.GroupStateRepository.WriteStringIfNull(redirectedPage, groupName, result);
		} 
		else 
		{
			int timeoutInMillisecondsIfAnotherThreadSignaledAnExecutionForTheSameDataPendingCache = applicationConfig.PageInteractiveTimeout;
			result = serviceLocator.GroupStateRepository.ReadString (redirectedPage, groupName, timeoutInMillisecondsIfAnotherThreadSignaledAnExecutionForTheSameDataPendingCache,
                                () =>
                                {
                                    viewingSessionPage.ThrowIfFailed(desiredExtension);
                                    viewingSessionPropertiesRepository.ThrowIfViewingSessionIsStoppedOrErrored(redirectedPage.Document.DocumentID);
                                });
		}
		return result;
	}

	//This method exists to clean up cached svg page output.
	//The combination of caching all pages of an svg document as individuals in groupState and then serving them back
	//crashes browsers when the intermediate pages are re-used in that form.
	private void RemovePageCacheAndSignal (ViewingSessionPage page, string extension, int maxTimeOut)
	{
		ViewingSession viewingSession = page.ViewingSession;
		var viewingSessionProperties = viewingSession.GetCreationProperties ();
		string filePageNonUniqueGroupName = string.Format (intermediatePageGroupName, page.ZeroBasedPageNumber, extension);
		string viewingSessionPropertiesDistinguisher = viewingSessionProperties.GetUniqueName ();
		string filePageGroupName = ConstructUniqueGroupName (filePageNonUniqueGroupName, viewingSessionPropertiesDistinguisher);
		string listServedCreatingGroupName = filePageGroupName + creatingGroupNameSuffix;
		string listServedCacheGroupName = filePageGroupName + svgOutputRemovedSuffix;


		var redirectedPage = new Page (viewingSession.GetDocument (), page.ZeroBasedPageNumber);
		try {
			if (serviceLocator.GroupStateRepository.SignalProperty (redirectedPage, listServedCacheGroupName)) {
				logger.Trace ("Signal needed: {0}", listServedCacheGroupName);
			} else {
				logger.Trace ("Signal was present: {0}", listServedCacheGroupName);
			}

			if (!serviceLocator.GroupStateRepository.DeleteCachedPage (redirectedPage, filePageGroupName, maxTimeOut)) {
				logger.Info ("Did not remove cache: {0}", filePageGroupName);
			} else {
				logger.Trace ("Remove cache: {0}", filePageGroupName);
			}

			if (!serviceLocator.GroupStateRepository.DeleteSignalPage (redirectedPage, listServedCreatingGroupName, maxTimeOut)) {
				logger.Info ("Did not remove signal: {0}", listServedCreatingGroupName);
			} else {
				logger.Trace ("Removed signal: {0}", listServedCreatingGroupName);
			}

		} catch (Exception ex) {
			logger.Warn ("RemovePageCacheAndSignal cleanup exception: {0}", ex.Message);
		}
	}

	/// <summary>
	/// True only when the removed marker is set and no cached file exists for the page. A creating
	/// signal that is still present causes a 50 ms pause before the cache check, which gives a
	/// creation in progress time to show.
	/// </summary>
	private bool VerifySvgCacheRemoved(ViewingSessionPage page, string extension)
	{
		ViewingSession viewingSession = page.ViewingSession;
		var viewingSessionProperties = viewingSession.GetCreationProperties ();
		string filePageNonUniqueGroupName = string.Format (intermediatePageGroupName, page.ZeroBasedPageNumber, extension);
		string viewingSessionPropertiesDistinguisher = viewingSessionProperties.GetUniqueName ();
		string filePageGroupName = ConstructUniqueGroupName (filePageNonUniqueGroupName, viewingSessionPropertiesDistinguisher);
		string svgOutputRemovedGroupName = filePageGroupName + svgOutputRemovedSuffix;

		var redirectedPage = new Page (viewingSession.GetDocument (), page.ZeroBasedPageNumber);

		if (! serviceLocator.GroupStateRepository.PropertyIsSignaled (redirectedPage, svgOutputRemovedGroupName)) {
			logger.Info ("Signal is not present: {0}", svgOutputRemovedGroupName);
			return false;
		}
		string filePageCreatingGroupName = filePageGroupName + creatingGroupNameSuffix;
		if (serviceLocator.GroupStateRepository.PropertyIsSignaled (redirectedPage, filePageCreatingGroupName)) {
			logger.Info ("Signal is unexpectantly present: {0}", filePageCreatingGroupName);
			Thread.Sleep (50);
		}
		if (serviceLocator.GroupStateRepository.CachedResultFileIsAvailable (redirectedPage, filePageGroupName)) {
			logger.Info ("Cache is unexpectantly present: {0}", filePageGroupName);
			return false;
		}

		logger.Info ("OK, VerifySvgCacheRemoved: {0}", filePageGroupName);
		return true;

	}

	/// <summary>
	/// Returns form-type JSON: cached and computed once for sources the PDF processing service
	/// supports, a fixed ["rasterForm"] for raster sources, and an empty array otherwise. Password
	/// and page-limit failures mark the session errored and become EndUserExceptions with status
	/// 480.
	/// </summary>
	public string GetDocumentFormInfo(ViewingSession viewingSession)
	{
		long maxTimeAlarm = ApiV1.DocumentInteractiveTimeoutAlarm;
		string result = string.Empty;
		ViewingSessionProperties viewingSessionProperties;
		MiveNia.Document redirectedDocument;
		try
		{
			viewingSessionProperties = viewingSession.GetCreationProperties();
			redirectedDocument = documentFileRepository.GetRedirectedDocument(viewingSession.Id);
			string viewingSessionPropertiesDistinguisher = viewingSessionProperties.GetUniqueName();
			string uniqueFormTypeGroupName = ConstructUniqueGroupName(formTypeGroupName, viewingSessionPropertiesDistinguisher);
			logger.Trace("Checking for cached form type info @ {0}.{1}", redirectedDocument.DocumentID, uniqueFormTypeGroupName);
			// This early read is replaced by whichever branch below runs; in the PDF branch,
			// ReadOrCreateString returns the same cached value without recomputing it.
			if (serviceLocator.GroupStateRepository.StringIsAvailable(redirectedDocument, uniqueFormTypeGroupName))
			{
				logger.Info("Returning cached form type info");
				result = serviceLocator.GroupStateRepository.ReadString(redirectedDocument, uniqueFormTypeGroupName, timeoutInMillisecondsIfAnotherThreadSignaledAnExecutionForTheSameDataPendingCache: 0, throwIfNotAvailable: null);
			}
			string documentFileExtension = documentFileRepository.ReadFileExtension(redirectedDocument.DocumentID).ToLower();

			if (serviceLocator.PccPdfProcessingService.CanSupportDocumentType(documentFileExtension))
			{
				result = this.ReadOrCreateString(redirectedDocument, uniqueFormTypeGroupName,
						() =>
						{
							string fileName = documentFileRepository.MakeSourceDocumentAvailable(redirectedDocument, maxTimeAlarm);
							var formInfoResponse = JsonConvert.DeserializeObject<MiveNia.PdfProcessingFormInfoResponse>(serviceLocator.PccPdfProcessingService.RequestDocumentFormInfo(fileName, viewingSessionProperties.password, maxTimeAlarm));
							// The service's formType is serialized as is and wrapped in an object,
							// for example {"formType":["x"]} when the service returns a
							// one-element array.
							var formTypeString = "{\"formType\":" + Newtonsoft.Json.JsonConvert.SerializeObject(formInfoResponse.data.formType) + "}";
							return formTypeString;
						}
					);
			}
			else if (serviceLocator.PccRasterConversionService.CanSupportDocumentType(documentFileExtension))
			{
				result = "{\"formType\":[\"rasterForm\"]}";
			}
			else
			{
				result = "{\"formType\":[]}";
			}
		}
		catch (PasswordProtectedDocumentException)
		{
			logger.Info("PasswordProtectedDocumentException received");
			var abortNorificatiomParameters = new DocumentAbortedNotificationParameters
			{
				endUserMessage = "Document requires a password",
				httpStatus = 480,
				drarivanErrorNumber = EndUserException.DocumentRequiresAPassword
			};
			viewingSessionPropertiesRepository.ErrorViewingSession(viewingSession.Id, abortNorificatiomParameters);
			throw new EndUserException(
				abortNorificatiomParameters.endUserMessage,
				abortNorificatiomParameters.httpStatus,
				abortNorificatiomParameters.drarivanErrorNumber);
		}
		catch (TooManyPagesInSourceDocumentException)
		{
			logger.Info("TooManyPagesInSourceDocumentException received");
			var abortNorificatiomParameters = new DocumentAbortedNotificationParameters
			{
				errorCode = TooManyPagesInSourceDocumentException.ErrorCode,
				httpStatus = 480
			};
			viewingSessionPropertiesRepository.ErrorViewingSession(viewingSession.Id, abortNorificatiomParameters);
			throw new EndUserException(
				abortNorificatiomParameters.httpStatus,
				new Service.Domain.Error { ErrorCode = TooManyPagesInSourceDocumentException.ErrorCode });
		}
		return result;
	}

}
