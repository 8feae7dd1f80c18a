/*
 * Declares the internal contracts, enums and string constant sets that the viewing service's parts
 * are written against. These cover a group-state store keyed by document, page or bare name, a
 * locator exposing the service clients, application configuration, the viewing workflow,
 * conversion and text clients, and attachment and status interfaces. No implementations appear
 * here, so all behaviour comes from whichever class is bound to each interface. Interfaces
 * declared without an access modifier are internal, and those outside any namespace block live in
 * the global namespace. Most conversion clients extend IPccBaseConversionService, which is
 * declared with the HTTP request contract in Service.Domain.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MiveNia;
using Service.Domain;
using Service.Infrastructure;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq.Expressions;
using System.Security.Cryptography;
using Ninject;
using MySystem.Web;
using ServiceHost.HttpHandlers.MiveNia;
using MiveNia;
using NLog;
using NLog.Config;
using NLog.Targets;

#region GroupStateRepository

#region NTG2FileSystemRepository

/// <summary>
/// Shared state scoped three ways: per Document, per Page, or globally by name alone. Each scope
/// offers a different subset of signals, cached files and strings. For example, Page has no
/// WriteStringAlways, DeleteString or multi-signal wait, and the name-only scope has strings only.
/// </summary>
interface IGroupStateRepository
{
	bool SignalProperty(Document document, string signalName);

	/// <summary>
	/// Returns void, so a timeout or cancellation can reach the caller only through an exception or
	/// a side effect. The checkForCancel delegate is supplied for the implementation to invoke
	/// while it waits.
	/// </summary>
	void WaitForPropertyToSignal(Document document, string signalName, int timeoutMilliseconds, Action checkForCancel);

	/// <summary>
	/// Takes an array of signal names to wait on at once; this variant exists for Document only.
	/// </summary>
	void WaitForAnyPropertyToSignal(Document document, string[] signalNames, int timeoutMilliseconds, Action checkForCancel);

	bool PropertyIsSignaled(Document document, string signalName);

	bool SignalProperty(Page page, string signalName);

	void WaitForPropertyToSignal(Page page, string signalName, int timeoutMilliseconds, Action checkForCancel);

	bool PropertyIsSignaled(Page page, string signalName);

	void WriteCachedResultFile(Page page, string name, Stream inputFile);

	/// <summary>
	/// The timeout defaults to 0 and the callback to null. C# takes default values from the static
	/// type at the call site, so calls made through this interface use these defaults whatever an
	/// implementing class declares.
	/// </summary>
	Stream OpenCachedResultFile(Page page, string name, int timeoutInMillisecondsIfAnotherThreadSignaledAnExecutionForTheSameDataPendingCache = 0, Action throwIfNotAvailable = null);

	bool CachedResultFileIsAvailable(Page page, string name);

	void WriteCachedResultFile(Document document, string name, Stream inputFile);

	/// <summary>
	/// Unlike the Page overload above, the document overload makes the timeout and checkForCancel
	/// arguments mandatory.
	/// </summary>
	Stream OpenCachedResultFile(Document document, string name, int timeoutMilliseconds, Action checkForCancel);

	bool CachedResultFileIsAvailable(Document document, string name);

	/// <summary>
	/// Shares its signature with WriteStringAlways, so the caller picks the write rule by which
	/// method it calls, not by an argument.
	/// </summary>
	void WriteStringIfNull(Document document, string name, string value);

	void WriteStringAlways(Document document, string name, string value);

	string ReadString(Document document, string name, int timeoutInMillisecondsIfAnotherThreadSignaledAnExecutionForTheSameDataPendingCache = 0, Action throwIfNotAvailable = null);

	bool StringIsAvailable(Document document, string name);

	/// <summary>
	/// Document strings are the only strings with a delete. It takes a timeout but returns nothing.
	/// </summary>
	void DeleteString(Document document, string name, int timeoutMilliseconds);

	void WriteStringIfNull(Page page, string name, string value);

	string ReadString(Page page, string name, int timeoutInMillisecondsIfAnotherThreadSignaledAnExecutionForTheSameDataPendingCache = 0, Action throwIfNotAvailable = null);

	bool StringIsAvailable(Page page, string name);

	/// <summary>
	/// Name-only overloads store strings with no document or page scope attached.
	/// </summary>
	void WriteStringIfNull(string name, string value);

	void WriteStringAlways(string name, string value);

	string ReadString(string name, int timeoutInMillisecondsIfAnotherThreadSignaledAnExecutionForTheSameDataPendingCache = 0, Action throwIfNotAvailable = null);

	bool StringIsAvailable(string name);

	IEnumerable<string> GetAllViewingSessionIds();

	/// <summary>
	/// The nullable return lets an implementation report that no creation time is known without
	/// using a sentinel date.
	/// </summary>
	DateTime? GetDocumentCreationTime(Document document);

	void DeleteViewingSessionAndDocument(Document document, string lastFileToDelete);

	void DeleteDocumentContents(Document document);

	/// <summary>
	/// Unlike DeleteString, both page-level deletes return bool and require a timeout.
	/// </summary>
	bool DeleteCachedPage(Page page, string name, int timeoutMilliseconds);

	bool DeleteSignalPage(Page page, string signalName, int timeoutMilliseconds);

	/// <summary>
	/// Returns a string, unlike the bool returned by CachedResultFileIsAvailable for the same page
	/// and name.
	/// </summary>
	string CachedResultFileExists(Page page, string name);
}

#endregion NTG2FileSystemRepository

#region IPccIsClient

/// <summary>
/// Exposes only document signalling and waiting, with the same parameter shapes as the matching
/// IGroupStateRepository members, so one class can implement both interfaces.
/// </summary>
interface IRunningInstanceStateRepository
{
	bool SignalProperty(Document document, string propertyName);

	void WaitForPropertyToSignal(Document document, string propertyName, int timeoutMilliseconds, Action checkForCancel);
}

#endregion
#endregion GroupStateRepository

#region Configuration

#region HttpHandler

namespace MiveNia
{
	/// <summary>
	/// No explicit values are given, so Original is 0 and is what default(PageSourceType) yields.
	/// The raster client's page requests take this type.
	/// </summary>
	public enum PageSourceType
	{
		Original,
		Intermediate
	}

	/// <summary>
	/// NotHealthy is 0, so an unassigned field or default(HealthStates) reads as NotHealthy rather
	/// than Healthy. IApplicationConfig exposes a settable property of this type.
	/// </summary>
	enum HealthStates { NotHealthy, Healthy, Unhealthy };
}
#endregion

#endregion Configuration
#region PccConfigurationService

#region IConfigurationService

namespace Service.Domain
{
	interface IConfigurationService
	{
		bool IsFeatureEnabled(string featureName);
	}
}

namespace MiveNia
{
	internal interface IPccConfigurationService
	{
		/// <summary>
		/// Takes a name-to-flag dictionary and returns a string. The contract does not say whether
		/// the dictionary is read, filled, or both.
		/// </summary>
		string GetFeatureToggles(System.Collections.Generic.Dictionary<string, bool> featureToggles);
	}
}

#endregion
#endregion

#region Workflow

#region IViewingWorkflowManager

/// <summary>
/// Html5 is 0, so default(ViewerType) is Html5, not Unknown.
/// </summary>
enum ViewerType
{
	Html5,
	Unknown
}

/// <summary>
/// Page numbers are zero-based where the parameter name says so, and time limits are passed as long
/// maxTimeAlarm values. GetDocumentAttributes_PageCount and PrepareForViewing each have two
/// overloads.
/// </summary>
interface IViewingWorkflowManager
{
	string GetDocumentAttributes_PageCount(ViewingSession viewingSession, int desiredPageCountConfidence);
	int GetActualPageCount(Document document, ViewingSession viewingSession, long maxTimeAlarm);
	void PrepareForViewing(ViewingSession viewingSession, ViewerType viewerType, string userAgent, string requestedContentType);
	void PrepareForViewing(ViewingSession viewingSession, string requestedContentType);
	string GetPageAttributes(ViewingSession viewingSession, int zeroBasedPageNumber, string extension);
	bool PageSupportsFileType(ViewingSessionPage page, string requestedFileType);
	Stream GetPage(ViewingSessionPage page, string requestedFileType);
	Stream GetScaledPage(ViewingSessionPage page, double scale, string requestedFileType);
	Stream GetTile(ViewingSession viewingSession, int zeroBasedPageNumber, double scale, int x, int y,
		int width, int height, string requestedFileType);
	Stream GetThumbnail(ViewingSession viewingSession, int zeroBasedPageNumber, int width, int height, string requestedFileType);
	void CleanUpIntermediateSvgCacheObjects(ViewingSessionPage page, string extension);
	void CopyIntermediateFileToGroupState(ViewingSession viewingSession, string intermediateFileName, int? pageNumber, ViewingSessionProperties viewingSessionProperties, string extension);
	/// <summary>
	/// Same as the first GetDocumentAttributes_PageCount overload, with a maxTimeAlarm limit added.
	/// </summary>
	string GetDocumentAttributes_PageCount(ViewingSession viewingSession, int desiredPageCountConfidence, long maxTimeAlarm);
	/// <summary>
	/// The value is supplied through a Func, so createResult runs only if the implementation
	/// invokes it.
	/// </summary>
	int ReadOrCreateInt(MiveNia.Document redirectedDocument, string groupName, Func<int> createResult);
	/// <summary>
	/// Takes two group names and a lazy factory for the attributes object. As with ReadOrCreateInt,
	/// the factory runs only if the implementation calls it.
	/// </summary>
	DocumentConversionDocumentAttributesContent ReadOrCreateDcsDocumentAttributes(MiveNia.Document redirectedDocument,
		string pageCountGroupName, string exchelSheetsGroupName,
		Func<DocumentConversionDocumentAttributesContent> createResult);
	string ConstructUniqueGroupName(string nonUniqueGroupName, string viewingSessionPropertiesDistinguisher);
	string ConstructUniqueActualPageCountGroupName(string viewingSessionPropertiesDistinguisher);
	string GetDocumentFormInfo(ViewingSession viewingSession);
}
#endregion IViewingWorkflowManager

#region Utility

#region WatermarkTraits
/// <summary>
/// Uses string constants rather than an enum, so values compare directly with plain strings. Const
/// values are copied into every compiled caller, so changing one means rebuilding the code that
/// uses it.
/// </summary>
public static class WatermarkType
{
	public const string Text = "text";
	public const string DiagonalText = "diagonalText";
	public const string Image = "image";
}

public static class WatermarkHorizontalAlign
{
	public const string Left = "left";
	public const string Center = "center";
	public const string Right = "right";
}

public static class WatermarkVerticalAlign
{
	public const string Top = "top";
	public const string Middle = "middle";
	public const string Bottom = "bottom";
}

public static class WatermarkAutosize
{
	public const string Fit = "fit";
	public const string Fill = "fill";
	public const string Stretch = "stretch";
}

public static class WatermarkFontStyle
{
	public const string Normal = "normal";
	public const string Italic = "italic";
}

public static class WatermarkFontWeight
{
	public const string Normal = "normal";
	public const string Bold = "bold";
}

public static class WatermarkTextDecoration
{
	public const string None = "none";
	public const string Underline = "underline";
}

public static class WatermarkPageTraits
{
	/// <summary>
	/// Each value keeps its surrounding double braces, so text searched for these tokens must
	/// contain the braces too.
	/// </summary>
	public const string PageNumber = "{{pageNumber}}";
	public const string PageCount = "{{pageCount}}";
}
#endregion
#endregion Utility
#endregion Workflow

#region ConfigService

#region interface

namespace MiveNia
{
	/// <summary>
	/// Holds one read-only property per service client, so a consumer obtains all of these
	/// dependencies from a single object. With no setters, wiring is left to whatever constructs
	/// the implementation.
	/// </summary>
	interface IServiceLocator
	{
		IPccLicenseService PccLicensingService { get; }
		IStatisticsRepository StatisticsRepository { get; }
		IGroupStateRepository GroupStateRepository { get; }
		IPccRasterConversionService PccRasterConversionService { get; }
		IPccPdfConversionService PccPdfConversionService { get; }
		IPccPdfProcessingService PccPdfProcessingService { get; }
		IPccVectorConversionService PccVectorConversionService { get; }
		IPccOfficeConversionService PccOfficeConversionService { get; }
		IPccHtmlConversionService PccHtmlConversionService { get; }
		IPccErrorReportingService PccErrorReportingService { get; }
		IPccEmailConversionService PccEmailConversionService { get; }
		IPccTextService PccTextService { get; }
		IPccDocumentConversionService PccDocumentConversionService { get; }
	}
}

#endregion
#endregion ServiceLocator

#region ApplicationConfig

#region interface

namespace MiveNia
{
	/// <summary>
	/// Apart from LoadConfig, every member is a property. RetainContext and HealthState are the
	/// only ones with setters, making them the values that can change through this interface after
	/// loading.
	/// </summary>
	interface IApplicationConfig
	{
		void LoadConfig(string configPath);
		string GroupStateFolder { get; }
		string SourceDocumentFolder { get; }
		string UserDocumentFolder { get; }
		string WorkingTempFolder { get; }
		string RasterConversionServicerUri { get; }
		string PdfConversionServicerUri { get; }
		string PdfProcessingServicerUri { get; }
		string VectorConversionServicerUri { get; }
		string WorkFileServicerUri { get; }
		string OfficeConversionServicerUri { get; }
		string HtmlConversionServicerUri { get; }
		string ErrorReportingServicerUri { get; }
		string ConversionServiceTempFolder { get; }
		int ViewingSessionTimeoutSeconds { get; }
		int ViewingSessionMinSecondsAvailableMax { get; }
		int CacheExpirationPeriodSeconds { get; }
		/// <summary>
		/// The key and IV arrive here as strings, while PredefinedKey below is a byte array. This
		/// interface does not fix how the strings become bytes.
		/// </summary>
		string ViewingSessionIdEncryptionKey { get; }
		string ViewingSessionIdEncryptionIv { get; }
		string ViewingSessionPropertyExternalId { get; }
		string ViewingSessionPropertyDocumentExtension { get; }
		string ViewingSessionPropertyCountOfInitalPages { get; }
		string ViewingSessionPropertyDocumentSource { get; }
		string ViewingSessionPropertyPageContentEncryption { get; }
		string Html5RenderRasterResolution { get; }
		string Html5RenderAcceptableRasterValue { get; }
		string ViewingSessionPropertyServerCaching { get; }
		bool IsLinuxSystem { get; }
		byte[] PredefinedKey { get; }
		int Html5RenderSvgMaxImageSize { get; }
		double Html5RenderVectorTolerance { get; }
		int ViewingMaxNumberOfPages { get; }
		bool ServerIsStandAlone { get; }
		bool ResourcesAreStoredInRam { get; }
		bool RetainContextOnHealthIssue { get; }
		bool RetainContext { get; set; }
		HealthStates HealthState { get; set; }
		bool EncryptPageContent { get; }
		bool CanDownloadDocument { get; }
		/// <summary>
		/// These timeout and period values are plain ints, and the contract states no unit for
		/// them.
		/// </summary>
		int PageInteractiveTimeout { get; }
		int DocumentInteractiveTimeout { get; }
		int InternalOperationTimeout { get; }
		int DocumentAcquisitionTimeout { get; }
		int ReportingResolutionPeriod { get; }
		int ServiceConfigurationCacheRefreshDuration { get; }
	}
}


#endregion
#endregion ApplicationConfig

#region Service Utilities

#region ConversionStrategies

namespace Service.Domain.ConversionStrategies
{
	/// <summary>
	/// Has the same Start signature as ITask in Service.Domain.ConversionTasks. The two are
	/// distinct types, so an object implementing one cannot be passed where the other is expected.
	/// </summary>
	interface IConversionStrategy
	{
		void Start(ViewingSession viewingSession, string sessionDistinguisher, string conversionGroupName, ConversionOptions options);
	}
}

#endregion
#region ConversionTasks ("DCS")
#region DCSWorkflowManagerUtilities

#region ITask

namespace Service.Domain.ConversionTasks
{
	interface ITask
	{
		void Start(ViewingSession viewingSession, string sessionDistinguisher, string conversionGroupName, ConversionOptions options);
	}
}

#endregion
#endregion DCSWorkflowManagerUtilities
#endregion ConversionTasks ("DCS")
#region HttpRequest

#region IServiceHttpRequest

#region ServiceHttpRequest

namespace MiveNia
{
	/// <summary>
	/// Tells IPccErrorReportingService which kind of resource an id refers to. ViewingSession is 0.
	/// </summary>
	public enum ResourceType
	{
		ViewingSession,
		WorkFile
	}
}

#endregion
#endregion // ServiceHttpRequest
#endregion // HttpRequest

#region Security

#region SymmetricAlgorithm

#region ISymmetricAlgorithm

namespace Service.Infrastructure
{
	/// <summary>
	/// Mirrors the CreateEncryptor, CreateDecryptor, Key and IV members of the framework's
	/// SymmetricAlgorithm. It adds IDisposable, so an instance can be held in a using block.
	/// </summary>
	interface ISymmetricAlgorithm: IDisposable
	{
		ICryptoTransform CreateEncryptor();
		ICryptoTransform CreateDecryptor();
		byte[] Key { get; set; }
		byte[] IV { get; set; }
	}
}

#endregion
#endregion // SymmetricAlgorithm
#endregion // Security

#region StreamUtil
#region StreamUtil_Misc

namespace MiveNia
{
	/// <summary>
	/// All is 3, the bitwise OR of Read (1) and Write (2). None is 0, so
	/// HasFlag(BufferingMode.None) is true for any value, and a test for None must use equality.
	/// </summary>
	[Flags]
	enum BufferingMode
	{
		Read = 1,
		Write = 2,
		All = Read | Write,
		None = 0
	}
}

#endregion StreamUtil_Misc
#region StreamUtil_Compress

#region GzipCompressor2

namespace Service.Domain
{
	/// <summary>
	/// Receives the accept-encoding and content type along with the response and returns nothing,
	/// so the decision to compress and the writing of output happen inside the implementation.
	/// </summary>
	interface IGzipCompressor
	{
		void CompressIfNecessary(Stream inputStream, string acceptEncoding, string contentType, HttpResponseBase response);
	}
}

#endregion
#endregion StreamUtil_Compress
#endregion StreamUtil

#region MetricNames

#region
namespace Service.Infrastructure
{
	public static class MetricNames
	{
		public const string DocumentsProcessed = "documentsProcessed";
	}
}
#endregion
#endregion MetricNames

#region Utility

#region ViewingServicePccisInfoService

#region PccisInfoServiceInterface

namespace Service.Domain
{
	interface IPccisInfoService
	{
		PccisInfo GetInfo();
	}
}

#endregion
#endregion ViewingServicePccisInfoService
#endregion Utility
#endregion Service Utilities

#region PccServices

#region IPccEmailConversionService

namespace MiveNia
{
	/// <summary>
	/// RequestWholeDocument and RequestAttachments take the group-state repository as an argument
	/// rather than obtaining it elsewhere.
	/// </summary>
	interface IPccEmailConversionService : IPccBaseConversionService
	{
		bool CanSupportDocumentType(string extension);
		string RequestWholeDocument(string sourceDocumentFileName, Document document,
			ViewingSessionProperties viewingSessionProperties, string requestedFileType, string requestedContentType, long stopTime, IGroupStateRepository groupStateRepository);
		string GetIntermediateDocumentFileName(Document document, ViewingSessionProperties viewingSessionProperties, string intermediateExtension, string contentExtension);
		string GetIntermediateDocumentTempFileName(Document document, ViewingSessionProperties viewingSessionProperties, string intermediateExtension, string contentExtension);
		bool DeleteCachedFiles(Document document);
		string ExtractAttachments(string sourceDocumentFileName, Document document, ViewingSessionProperties viewingSessionProperties);
		EmailConversionConvertResponseAttachment[] RequestAttachments(string sourceDocumentFileName, Document document, ViewingSessionProperties viewingSessionProperties, IGroupStateRepository groupStateRepository);
	}
}

#endregion
#endregion IPccEmailConversionService

#region IPccErrorReportingService

#region interface

namespace MiveNia
{
	/// <summary>
	/// Each report has two forms. One takes stopTime and returns a string; the OnThread form has no
	/// stopTime and returns void, so its caller gets no result back.
	/// </summary>
	interface IPccErrorReportingService
	{
		string RequestServerStatus();
		string ReportError(ResourceType resourceType, string resourceId, int relevance, string errorCode, long stopTime);
		string ReportRelation(ResourceType resourceType, string resourceId, string relation, string relationResourceId, long stopTime);
		void ReportErrorOnThread(ResourceType resourceType, string resourceId, int relevance, string errorCode);
		void ReportRelationOnThread(ResourceType resourceType, string resourceId, string relation, string relationResourceId);
	}
}

#endregion
#endregion IPccErrorReportingService

#region IPccHtmlConversionService

namespace MiveNia
{
	/// <summary>
	/// Same shape as the email client minus the attachment methods and the repository argument.
	/// </summary>
	interface IPccHtmlConversionService : IPccBaseConversionService
	{
		string RequestWholeDocument(string sourceDocumentFileName, Document document, ViewingSessionProperties viewingSessionProperties, string requestedFileType, string requestedContentType, long stopTime);
		string RequestDocumentAttributes(string sourceDocumentFileName, ViewingSessionProperties viewingSessionProperties, long stopTime);
		string GetIntermediateDocumentFileName(Document document, ViewingSessionProperties viewingSessionProperties, string intermediateExtension, string contentExtension);
		string GetIntermediateDocumentTempFileName(Document document, ViewingSessionProperties viewingSessionProperties, string intermediateExtension, string contentExtension);
		bool CanSupportDocumentType(string extension);
		bool DeleteCachedFiles(Document document);
	}
}
#endregion IPccHtmlConversionService

#region IPccLicenseService.cs

namespace MiveNia
{
	interface IPccLicenseService
	{
		string RequestClientViewerLicense(string version, string initializationVector, int product);
		void ReportData(string data);
	}
}

#endregion IPccLicenseService.cs

#region IPccPdfConversionService

#region interface

namespace MiveNia
{
	/// <summary>
	/// Page requests take a Func&lt;int&gt; for the page count, so the count is obtained only if
	/// the implementation calls it. A bool isIntermediatePage stands where the raster client takes
	/// a PageSourceType.
	/// </summary>
	interface IPccPdfConversionService : IPccBaseConversionService
	{
		string RequestSinglePage(string sourceDocumentFileName, Page page, ViewingSession viewingSession,
			string requestedFileType, bool isIntermediatePage, long maxTimeAlarm, Func<int> getPageCount);
		string RequestAlternatePage(string sourceDocumentFileName, Page page, ViewingSession viewingSession,
			string requestedFileType, bool isIntermediatePage, long maxTimeAlarm, Func<int> getPageCount);
		string RequestDocumentAttributes(string sourceDocumentFileName, ViewingSessionProperties viewingSessionProperties, long maxTimeAlarm);

		string RequestThumbnailPage(string sourceDocumentFileName, Page page, ViewingSessionProperties viewingSessionProperties,
			int thumbnailSize, string requestedFileType, bool isIntermediatePage, long maxTimeAlarm);
		bool CanSupportDocumentType(string extension);
		bool DeleteCachedFiles(Document document);
	}
}

#endregion

#endregion IPccPdfConversionService

#region PccPdfProcessingService

#region IPdfProcessingServiceReportSaver

#region IPccPdfProcessingService

namespace MiveNia
{
	interface IPccPdfProcessingService : IPccBaseConversionService
	{
		string RequestDocumentText(string sourceDocumentFileName, string password, int firstPage, int lastPage, long maxTimeAlarm);
		string RequestDocumentFormInfo(string sourceDocumentFileName, string password, long maxTimeAlarm);
		ExtractPortfolioFilesResult RequestExtractPortfolioFiles(string sourceDocumentFileName, Document document, string password, long maxTimeAlarm);
		bool DeleteCachedFiles(Document document);
		bool CanSupportDocumentType(string extension);
	}
}

#endregion
#endregion // IPdfProcessingServiceReportSaver
#endregion PccPdfProcessingService

#region PccRasterConversionService.cs

#region IPccRasterConversionService

#region interface

namespace MiveNia
{
	/// <summary>
	/// The scaled page and tile requests start from an intermediate page file name rather than the
	/// source document. The tile request adds x, y, width and height integers whose units the
	/// contract does not state.
	/// </summary>
	interface IPccRasterConversionService : IPccBaseConversionService
	{
		string RequestSinglePage(string sourceDocumentFileName, Page page, ViewingSession viewingSession, string requestedFileType, long stopTime, PageSourceType pageSourceType, Func<int> getPageCount);
		string RequestAlternatePage(string sourceDocumentFileName, Page page, ViewingSession viewingSession, string requestedFileType, long stopTime, PageSourceType pageSourceType, Func<int> getPageCount);
		string RequestDocumentAttributes(string sourceDocumentFileName, ViewingSessionProperties viewingSessionProperties, long stopTime);
		string RequestScaledPage(string intermediatePageFileName, Page page, double scale, ViewingSessionProperties viewingSessionProperties,
			string requestedFileType, long stopTime);
		string RequestScaledTile(string intermediatePageFileName,  Page page, double scale, int x, int y,
			int width, int height, ViewingSessionProperties viewingSessionProperties, string requestedFileType, long stopTime);
		bool CanSupportDocumentType(string extension);
		bool DeleteCachedFiles(Document document);
	}
}

#endregion

#endregion IPccRasterConversionService
#endregion PccRasterConversionService.cs

#region IPccPublicRequestService

#region interface

namespace MiveNia
{
	/// <summary>
	/// Returns an IStreamedHttpResponse, which is IDisposable, so the caller holds an open response
	/// it must dispose.
	/// </summary>
	interface IPccPublicRequestService
	{
		IStreamedHttpResponse DownloadDocument(Uri uri, long timeout);
	}
}

#endregion

#endregion IPccPublicRequestService

#region RedactionServicerClientInterfacesToBeGenerated

#region IPccRedactionService

namespace MiveNia
{
	/// <summary>
	/// These four enums use lowercase member names, and Enum.Parse with default options is
	/// case-sensitive, so text must match these spellings exactly. Each enum's first member
	/// (normal, preserve, preserve, redact) is its zero default.
	/// </summary>
	public enum RedactionServiceRedactionMode
	{
		normal,
		draft
	}

	public enum RedactionServiceBookmarksRedactionMode
	{
		preserve,
		removeAll
	}

	public enum RedactionServiceCommentsRedactionMode
	{
		preserve,
		removeHidden
	}

	public enum RedactionServiceSharedImagesMode
	{
		redact,
		preserve
	}

	interface IPccRedactionService
	{
		string RequestServerStatus();
		string CreateMarkupBurner(string documentFileId, string markupFileId, string[] removeFormFields, MiveNia.RedactionServiceRedactionOptions redactionOptions, long minSecondsAvailable, long stopTime);
		string GetMarkupBurner(string markupBurnerId, long stopTime);
	}
}

#endregion
#endregion RedactionServicerClientInterfacesToBeGenerated

#region Text_Icr_ServicerClientInterfaces

#region PccTextService

#region IPccTextService

namespace MiveNia
{
	/// <summary>
	/// CreateSearchTask and CreatePiiDetector pass a raw request body and an affinity token through
	/// and return a CachedHttpResponse, instead of building the request from typed arguments.
	/// </summary>
	interface IPccTextService
	{
		TextSearchContextResponse CreateSearchContext(string workFileId, ViewingSessionProperties sessionProperties, long timeout);
		CachedHttpResponse CreateSearchTask(string requestBody, string affinityToken, long timeout);
		CachedHttpResponse CreatePiiDetector(string requestBody, string affinityToken, long timeout);
		string GetText(string contextId, string pageRange, long timeoutAlarm);
		TextSearchContextResponse GetSearchContext(string contextId, long timeoutAlarm);
	}
}

#endregion

#endregion PccTextService
#endregion Text_Icr_ServicerClientInterfaces

#region IPrizmContentConnect

namespace MiveNia
{
	interface IPrizmContentConnect
	{
		string GetLicense(string version, string initializationVector, int product);
	}
}

#endregion IPrizmContentConnect

#region WorkFileServicerClientInterfaces

#region IPccWorkFileService

#region interface

namespace MiveNia
{
	/// <summary>
	/// GetWorkFile and GetPartialWorkFile return the extension through an out parameter, so every
	/// implementation must assign it on each normal return. CreateWorkFile's minSecondsAvailable
	/// defaults to 0.
	/// </summary>
	interface IPccWorkFileService
	{
		string RequestServerStatus();
		CachedHttpResponse CreateWorkFile(string extension, Stream contents, string serverCaching, long stopTime, int minSecondsAvailable = 0);
		IStreamedHttpResponse GetWorkFile(string workfileId, long stopTime, out string extension);
		IStreamedHttpResponse GetPartialWorkFile(string workfileId, long stopTime, string range, out string extension);
		string ExtendWorkFile(string workfileId, int minimumSecondsAvailable, long stopTime);
		string GetWorkFileInfo(string workfileId, long stopTime);
		string MakeWorkFileContentsAvailable(string workfileId, int minimumSecondsAvailable, long stopTime);
	}
}

#endregion

#endregion IPccWorkFileService

#endregion WorkFileServicerClientInterfaces
#region Document Conversion Service ServicerClientInterfaces

#region Domain

#region IPccDocumentConversionService

namespace Service.Domain
{
	/// <summary>
	/// Both Create...Context methods return strings, and the request methods take a string
	/// contextId as their first argument.
	/// </summary>
	interface IPccDocumentConversionService : IPccBaseConversionService
	{
		string CreateDocumentContext(int minSecondsAvailable, string workFileId, string password, string timeZone, IEnumerable<string> artifactTypes, long timeout);
		string CreateDocumentComparisonContext(int minSecondsAvailable, string workFileId, string password, string revisedWorkFileIs, string revisedPassword, IEnumerable<string> artifactTypes, long timeout);
		void SetOperation(string contextId, string workFileId, string password, string timeZone, IEnumerable<string> artifactTypes, long timeout);
		string RequestComparisonResultDocument(string contextId, Document document, ViewingSessionProperties viewingSessionProperties, long timeout);
		DocumentConversionDocumentAttributesContent RequestDocumentAttributes(string contextId, Document document, ViewingSessionProperties viewingSessionProperties, long timeout);
		string RequestSinglePage(string contextId, Page page, ViewingSessionProperties viewingSessionProperties, string intermediateExtension, string contentExtension, long timeout);
		string RequestAlternatePage(string contextId, Page page, ViewingSessionProperties viewingSessionProperties, string contentExtension, long timeout);
		int RequestChangeCount(string contextId, Document document, ViewingSessionProperties viewingSessionProperties, long timeout);
		string[] RequestChanges(string contextId, Document document, ViewingSessionProperties viewingSessionProperties, int startChangeIndex, int changeCount, long timeout);
		string GetIntermediatePageFileName(Page page, ViewingSessionProperties viewingSessionProperties, string intermediateExtension, string contentExtension);
		string GetIntermediatePageTempFileName(Page page, ViewingSessionProperties viewingSessionProperties, string intermediateExtension, string contentExtension);
		bool CanSupportDocumentType(string extension);
		bool DeleteCachedFiles(Document document);
		bool CanSupportDocumentTypeForComparison(string sourceDocumentFileExtension);
	}
}

#endregion
#endregion Domain
#endregion Document Conversion Service ServicerClientInterfaces

#region ViewingService

#region ViewingSession

#region IViewingSession

namespace Service.Domain
{
	interface IViewingSession
	{
		ViewingSessionProperties GetCreationProperties();
		Document GetDocument();
	}

	/// <summary>
	/// Values are explicit, so reordering or inserting members does not change the number stored or
	/// passed for an existing feature.
	/// </summary>
	public enum LicenseFeature
	{
		Core = 0,
		SharePoint = 1,
		FormExtraction = 2,
		MsOfficeConversion = 3
	}

	interface ILicenseService
	{
		/// <summary>
		/// With no argument the check runs with useDeepCheck set to false.
		/// </summary>
		bool VerifyLicenseIsValid(bool useDeepCheck = false);
		bool IsSharepointLicense();
		bool IsFeatureLicensed(LicenseFeature feature);
		void ReportData(string input);
	}
}

#endregion

#endregion ViewingSession

#region ViewingSessionService

namespace Service.Domain
{
	/// <summary>
	/// Both cleanup methods accept a nullable cutoff that defaults to null, and
	/// GetPartialDocument's range also defaults to null.
	/// </summary>
	interface IViewingSessionService
	{
		void ExpireOldSessions(DateTime? cutoff = null);
		void DeleteOldExpiredSessions(DateTime? cutoff = null);
		bool TryAcquireDocument(ViewingSession viewingSession);
		Stream GetDocument(ViewingSession viewingSession);
		IStreamedHttpResponse GetPartialDocument(ViewingSession viewingSession, string range = null);
		Stream GetComparisonSourceDocument(ViewingSession viewingSession, MiveNia.ComparisonSourceDocumentType sourceDocumentType);
		void DeleteOldTempFiles();
		void BeginMakingWatermarkDataAvailable(ViewingSession viewingSession);
		void BeginMakingComparisonResultDocumentAvailable(ViewingSession viewingSession);
	}
}

#endregion

#endregion ViewingService

#region PccVectorConversionService

namespace MiveNia
{
	/// <summary>
	/// Page requests take a LocalContentsReference, while RequestDocumentAttributes still takes a
	/// file name string.
	/// </summary>
	interface IPccVectorConversionService : IPccBaseConversionService
	{
		string RequestSinglePage(LocalContentsReference sourceDocumentContents, Page page, ViewingSession viewingSession,
			string requestedFileType, long maxTimeAlarm, Func<int> getPageCount);
		string RequestAlternatePage(LocalContentsReference sourceDocumentContents, Page page, ViewingSession viewingSession,
			string requestedFileType, long maxTimeAlarm, Func<int> getPageCount);
		string RequestDocumentAttributes(string sourceDocumentFileName, ViewingSessionProperties viewingSessionProperties, long maxTimeAlarm);
		bool CanSupportDocumentType(string extension);
		bool DeleteCachedFiles(Document document);
	}
}

#endregion

#region DocumentConversionService

#region DocumentAttributesCreator

#region IDocumentAttributesCreator

namespace Service.Domain
{
	interface IDocumentAttributesCreator
	{
		string CreateDocumentAttributes(string sourceDocumentFileName);
	}
}

#endregion
#endregion DocumentAttributesCreator

#region DocumentService

#region IDocumentService
namespace Service.Domain
{
	interface IDocumentService
	{
		void ExpireOldDocuments(DateTime? cutoff = null);
	}
}
#endregion

#endregion DocumentService

#region ViewingSession

#region ViewingSessionService

#region IViewingSessionService

namespace Service.Domain
{
	/// <summary>
	/// Undefined is 0, so an unassigned value of this type reads as Undefined, not Viewing.
	/// </summary>
	enum ViewingSessionType
	{
		Undefined,
		Viewing,
		Comparison
	}
}

namespace MiveNia
{
	/// <summary>
	/// Selects which side of a comparison IViewingSessionService.GetComparisonSourceDocument
	/// returns. Original is 0.
	/// </summary>
	public enum ComparisonSourceDocumentType
	{
		Original,
		Revised
	}
}

#endregion IViewingSessionService

#endregion ViewingSessionService

#endregion ViewingSession

#region PccOfficeConversionService

namespace MiveNia
{
	/// <summary>
	/// Like the vector client, page requests take a LocalContentsReference, and they also take a
	/// nullable page number alongside the Page.
	/// </summary>
	interface IPccOfficeConversionService : IPccBaseConversionService
	{
		string RequestSinglePage(LocalContentsReference sourceDocumentContents, Page page, ViewingSession viewingSession, string requestedFileType, string requestedContentType, int? pageNumber, long maxTimeAlarm);

		string RequestAlternatePage(LocalContentsReference sourceDocumentContents, Page page, ViewingSession viewingSession, 
			string requestedFileType, string requestedContentType, int? pageNumber, long maxTimeAlarm);

		string RequestDocumentAttributes(string sourceDocumentFileName, long maxTimeAlarm);

		string RequestDocumentInfo(string sourceDocumentFileName, string sourceDocumentFileExtension, long maxTimeAlarm);

		bool CanSupportDocumentType(string extension);
		bool DeleteCachedFiles(Document document);
	}
}

#endregion

#endregion Utility

#region Client

#region IAttachmentService

namespace ServiceHost.HttpHandlers.MiveNia
{
	interface IAttachmentService
	{
		Attachments GetAttachments(ViewingSession rootViewingSession, string idPrefix);
	}
}

#endregion
#endregion Client

#region Client_Service_Utility

#region AttachmentService

#region IAttachmentRepository

namespace ServiceHost.HttpHandlers.MiveNia
{
	interface IAttachmentRepository
	{
		Attachments Read(string documentId);
		void Write(string documentId, Attachments attachments);
	}
}

#endregion
#region IAttachmentContainerService

namespace ServiceHost.HttpHandlers.MiveNia
{
	interface IAttachmentContainerService
	{
		string GetContainerType();
		List<AttachmentFile> GetAttachmentsList(string sourceDocumentFileName, ViewingSession viewingSession);
		string ExtractAttachments(string sourceDocumentFileName, ViewingSession viewingSession);
	}
}

#endregion
#region IAttachmentContainerServiceFactory

namespace ServiceHost.HttpHandlers.MiveNia
{
	/// <summary>
	/// Picks an attachment container implementation from a document file extension.
	/// </summary>
	interface IAttachmentContainerServiceFactory
	{
		IAttachmentContainerService Create(string documentFileExtension);
	}
}

#endregion
#endregion AttachmentService

#region PdfProcessingService

#region InfoService

#region IPdfProcessingServiceInfo

namespace Service.Domain
{
	/// <summary>
	/// GetStatus returns void and takes an instance-info object, so any status it reports can come
	/// back only through that argument or side effects.
	/// </summary>
	interface IPdfProcessingServiceInfo
	{
		void GetStatus(ServiceHost.HttpHandlers.MiveNia.PccisInstanceInfoInternal instanceInfo);
		void RefreshStatus();
	}
}

#endregion
#endregion InfoService

#endregion PdfProcessingService

#region OfficeConversionService
#region OfficeConversionServiceInfo

namespace Service.Domain
{
	/// <summary>
	/// Same status pair as IPdfProcessingServiceInfo, plus GetActiveRenderer returning a string.
	/// </summary>
	interface IOfficeConversionServiceInfo
	{
		void GetStatus(ServiceHost.HttpHandlers.MiveNia.PccisInstanceInfoInternal instanceInfo);
		void RefreshStatus();
		string GetActiveRenderer();
	}
}

#endregion
#endregion OfficeConversionService
#endregion Client_Service_Utility
