/*
 * Holds the service settings with their defaults, overlays them from a JSON file and makes sure
 * the data folders exist. The constructor loads the file that sits beside the program. Json.NET
 * PopulateObject writes only the members the file names, through their setters, so the folder
 * setters resolve paths as the file is read. Members marked JsonIgnore carry runtime state that
 * the file never sets.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace MiveNia
{
	/// <summary>
	/// The service's settings, read from PccisConfig.json beside the program when the kernel first creates them
	/// (the service starts before the host reads its command line). Members the file leaves out keep these defaults;
	/// relative folders are under the program's folder.
	/// </summary>
	class ApplicationConfig : IApplicationConfig
	{
		public const string ConfigFileName = "PccisConfig.json";

		public static string AppPath { get { return AppDomain.CurrentDomain.BaseDirectory; } }

		public ApplicationConfig()
		{
			// Field initializers run before this body, so every default is already in place when
			// the file overlays it.
			LoadConfig(Path.Combine(AppPath, ConfigFileName));
		}

		public void LoadConfig(string configPath)
		{
			// A missing file is not an error: the defaults stay, and the folders below are still
			// created.
			if (File.Exists(configPath))
			{
				JsonConvert.PopulateObject(File.ReadAllText(configPath), this);
			}
			// CreateDirectory does nothing for a folder that exists and also creates any missing
			// parents, so this step is harmless on every load.
			foreach (var folder in new[] { GroupStateFolder, SourceDocumentFolder, UserDocumentFolder, WorkingTempFolder, ConversionServiceTempFolder })
			{
				Directory.CreateDirectory(folder);
			}
		}

		string groupStateFolder = Path.Combine(AppPath, "Data/GroupState"), sourceDocumentFolder = Path.Combine(AppPath, "Data/SourceDocuments"),
			userDocumentFolder = Path.Combine(AppPath, "Data/UserDocuments"), workingTempFolder = Path.Combine(AppPath, "Data/Temp"),
			conversionServiceTempFolder = Path.Combine(AppPath, "Data/ConversionTemp");

		/// <summary>
		/// Path.Combine returns the value unchanged when it is rooted, so an absolute folder is
		/// kept, while "cache" becomes AppPath joined with "cache".
		/// </summary>
		public string GroupStateFolder { get { return groupStateFolder; } set { groupStateFolder = Path.Combine(AppPath, value); } }
		public string SourceDocumentFolder { get { return sourceDocumentFolder; } set { sourceDocumentFolder = Path.Combine(AppPath, value); } }
		public string UserDocumentFolder { get { return userDocumentFolder; } set { userDocumentFolder = Path.Combine(AppPath, value); } }
		public string WorkingTempFolder { get { return workingTempFolder; } set { workingTempFolder = Path.Combine(AppPath, value); } }
		public string ConversionServiceTempFolder { get { return conversionServiceTempFolder; } set { conversionServiceTempFolder = Path.Combine(AppPath, value); } }

		/// <summary>
		/// Every default back-end URI uses one local host and port and differs only by path.
		/// </summary>
		public string RasterConversionServicerUri { get; set; } = "http://127.0.0.1:18680/RCS";
		public string PdfConversionServicerUri { get; set; } = "http://127.0.0.1:18680/PDFCS";
		public string PdfProcessingServicerUri { get; set; } = "http://127.0.0.1:18680/PDFPS";
		public string VectorConversionServicerUri { get; set; } = "http://127.0.0.1:18680/VCS";
		public string WorkFileServicerUri { get; set; } = "http://127.0.0.1:18680/WFS";
		public string OfficeConversionServicerUri { get; set; } = "http://127.0.0.1:18680/OCS";
		public string HtmlConversionServicerUri { get; set; } = "http://127.0.0.1:18680/HTMLCS";
		public string ErrorReportingServicerUri { get; set; } = "http://127.0.0.1:18680/ERS";

		public int ViewingSessionTimeoutSeconds { get; set; } = 1200;
		public int ViewingSessionMinSecondsAvailableMax { get; set; } = 86400;
		public int CacheExpirationPeriodSeconds { get; set; } = 1200;
		public string ViewingSessionIdEncryptionKey { get; set; } = "";
		public string ViewingSessionIdEncryptionIv { get; set; } = "";
		/// <summary>
		/// These rules are kept as text in forms such as a pattern (".*"), a range ("min=0
		/// max=10000"), a comma list or "any"; this class does not parse them.
		/// </summary>
		public string ViewingSessionPropertyExternalId { get; set; } = ".*";
		public string ViewingSessionPropertyDocumentExtension { get; set; } = ".*";
		public string ViewingSessionPropertyCountOfInitalPages { get; set; } = "min=0 max=10000";
		public string ViewingSessionPropertyDocumentSource { get; set; } = "api,http,file";
		public string ViewingSessionPropertyPageContentEncryption { get; set; } = "any";
		public string ViewingSessionPropertyServerCaching { get; set; } = "any";
		public string Html5RenderRasterResolution { get; set; } = "min=0 max=800";
		public string Html5RenderAcceptableRasterValue { get; set; } = "any";
		public int Html5RenderSvgMaxImageSize { get; set; } = 8000;
		public double Html5RenderVectorTolerance { get; set; } = 0.3;
		public int ViewingMaxNumberOfPages { get; set; } = 10000;

		public bool IsLinuxSystem { get { return Environment.OSVersion.Platform == PlatformID.Unix || Environment.OSVersion.Platform == PlatformID.MacOSX; } }
		public byte[] PredefinedKey { get; set; } = new byte[32];
		public bool ServerIsStandAlone { get; set; } = false;
		public bool ResourcesAreStoredInRam { get; set; } = false;
		public bool RetainContextOnHealthIssue { get; set; } = false;
		public bool EncryptPageContent { get; set; } = false;
		public bool CanDownloadDocument { get; set; } = true;

		/// <summary>
		/// JsonIgnore keeps these out of the file in both directions, so a new instance starts them
		/// at false and the default HealthStates value.
		/// </summary>
		[JsonIgnore] public bool RetainContext { get; set; }
		[JsonIgnore] public HealthStates HealthState { get; set; }

		public int PageInteractiveTimeout { get; set; } = 30000;
		public int DocumentInteractiveTimeout { get; set; } = 60000;
		public int InternalOperationTimeout { get; set; } = 10000;
		public int DocumentAcquisitionTimeout { get; set; } = 60000;
		public int ReportingResolutionPeriod { get; set; } = 3600000;
		public int ServiceConfigurationCacheRefreshDuration { get; set; } = 60000;
	}
}
