using Service.Domain;

namespace MiveNia
{
    /// <summary>
    /// The Service Locator is being used to create a point from which all of the application
    /// services (domain services) can be accessed. This is helpful for any container of these
    /// services (ex: HttpServer) to carry out its duty---exposing and allowing them to be 
    /// invoked externally.
    ///
    /// It is recommended that all services that might be required for where ever the services
    /// are being loaded be added, as long as the service doesn't require that it be created every
    /// time.
    /// </summary>
    internal class ServiceLocator : IServiceLocator
    {
        public IPccLicenseService PccLicensingService { get; private set; }
        public IStatisticsRepository StatisticsRepository { get; private set; }
        public IGroupStateRepository GroupStateRepository { get; private set; }
        public IPccRasterConversionService PccRasterConversionService { get; private set; }
        public IPccPdfConversionService PccPdfConversionService { get; private set; }

        public IPccPdfProcessingService PccPdfProcessingService { get; private set; }

        public IPccVectorConversionService PccVectorConversionService { get; private set; }

        public IPccOfficeConversionService PccOfficeConversionService { get; private set; }

        public IPccHtmlConversionService PccHtmlConversionService { get; private set; }
        public IPccErrorReportingService PccErrorReportingService { get; private set; }
        public IPccEmailConversionService PccEmailConversionService { get; private set; }
        public IPccTextService PccTextService { get; private set; }
        public IPccDocumentConversionService PccDocumentConversionService { get; private set; }


        /// <summary>
        /// Each service is injected once and exposed through properties with private setters, so
        /// nothing outside this class can replace it after construction. No argument is
        /// null-checked; a null is stored as is and fails only when that property is used.
        /// </summary>
        public ServiceLocator(IStatisticsRepository statisticsRepository,
            IPccLicenseService pccLicenseService,
            IGroupStateRepository groupStateRepository,
            IPccRasterConversionService PccRasterConversionService,
            IPccPdfConversionService PccPdfConversionService,
            IPccPdfProcessingService PccPdfProcessingService,
            IPccVectorConversionService PccVectorConversionService,
            IPccOfficeConversionService pccOfficeConversionService,
            IPccHtmlConversionService pccHtmlConversionService,
            IPccErrorReportingService pccErrorReportingService,
            IPccEmailConversionService pccEmailConversionService,
            IPccTextService pccTextService,
            IPccDocumentConversionService pccDocumentConversionService
        )
        {
            this.StatisticsRepository = statisticsRepository;
            this.PccLicensingService = pccLicenseService;
            this.GroupStateRepository = groupStateRepository;
            // "this." is required: these parameters share the property names, so without it each
            // parameter would be assigned to itself.
            this.PccRasterConversionService = PccRasterConversionService;
            this.PccPdfConversionService = PccPdfConversionService;
            this.PccPdfProcessingService = PccPdfProcessingService;
            this.PccVectorConversionService = PccVectorConversionService;
            this.PccOfficeConversionService = pccOfficeConversionService;
            this.PccHtmlConversionService = pccHtmlConversionService;
            this.PccErrorReportingService = pccErrorReportingService;
            this.PccEmailConversionService = pccEmailConversionService;
            this.PccTextService = pccTextService;
            this.PccDocumentConversionService = pccDocumentConversionService;
        }
    }
}
