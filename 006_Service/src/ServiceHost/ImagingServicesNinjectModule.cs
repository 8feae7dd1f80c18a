/*
 * Registers every service interface the handlers resolve through Kernel.Get and maps each one to
 * its implementation. Most bindings use singleton scope, so one instance is created and then
 * shared by every resolution and every request. IStatisticsTimer and ISymmetricAlgorithm have no
 * scope, so Ninject treats them as transient and creates a new object on each Get; the
 * pdfPortfolio container is explicitly transient. IMarkupBurnerService and
 * IAttachmentContainerService each have two named bindings, so callers must ask for them by name,
 * because Ninject fails to resolve an unnamed request that matches more than one binding.
 */
using Ninject;
using Ninject.Modules;
using MiveNia;
using Service.Domain;
using Service.Infrastructure;
using ServiceHost.HttpHandlers.MiveNia;

class ImagingServicesNinjectModule : NinjectModule
{
	public override void Load()
	{
		// With InSingletonScope, Ninject creates the object on first request and then returns that
		// same instance for the life of the kernel.
		Bind<IApplicationConfig>().To<ApplicationConfig>().InSingletonScope();
		Bind<IServiceLocator>().To<ServiceLocator>().InSingletonScope();
		Bind<IPccLicenseService>().To<PccLicenseService>().InSingletonScope();
		Bind<IServiceHttpRequest>().To<ServiceHttpRequest>().InSingletonScope();
		Bind<IPccDocumentConversionService>().To<PccDocumentConversionService>().InSingletonScope();
		Bind<IPrizmContentConnect>().To<PrizmContentConnect>().InSingletonScope();
		Bind<IDocumentRepository>().To<WorkfileDocumentRepository>().InSingletonScope();
		Bind<IDocumentSearchContextRepository>().To<DocumentSearchContextRepository>().InSingletonScope();
		Bind<IStatisticsRepository>().To<StatisticsRepository>().InSingletonScope();
		Bind<IRunningInstanceStateRepository>().To<RunningInstanceStateRepository>().InSingletonScope(); 
		Bind<ITaskRepository>().To<TaskRepository>().InSingletonScope();
		Bind<IRecentDocumentRepository>().To<RecentDocumentRepository>().InSingletonScope();
		Bind<IViewingWorkflowManager>().To<ViewingWorkflowManager>().InSingletonScope();
		Bind<IViewingSessionPropertiesRepository>().To<ViewingSessionPropertiesRepository>().InSingletonScope();
		Bind<IGroupStateRepository>().To<FileSystemGroupStateRepository>().InSingletonScope();
		Bind<IDocumentFileRepository>().To<DocumentFileRepository>().InSingletonScope(); 
		Bind<IAttachmentService>().To<AttachmentService>().InSingletonScope();
		Bind<IAttachmentRepository>().To<AttachmentRepository>().InSingletonScope();
		Bind<IDocumentConversionContextRepository>().To<DocumentConversionContextRepository>().InSingletonScope();
		Bind<IHistoricalLogItemRepository>().To<HistoricalLogItemRepository>().InSingletonScope();
		Bind<ICurrentTaskRepository>().To<CurrentTaskRepository>().InSingletonScope();
		Bind<IHistoricalTaskRepository>().To<HistoricalTaskRepository>().InSingletonScope();
		Bind<IPccisInfoService>().To<PccisInfoService>().InSingletonScope();
		Bind<IPccisInfoRepository>().To<PccisInfoRepository>().InSingletonScope(); 
		Bind<IViewingSessionService>().To<ViewingSessionService>().InSingletonScope();
		Bind<IDocumentService>().To<DocumentService>().InSingletonScope();
		Bind<ILicenseService>().To<LicenseService>().InSingletonScope();
		Bind<IServiceState>().To<ServiceState>().InSingletonScope();

		// Transient on purpose: the handlers dispose their timer at the end of each request. Under
		// singleton scope every request would share one timer, and it would already be disposed
		// after the first request.
		Bind<IStatisticsTimer>().To<StatisticsTimer>();
		// Also transient, so each consumer gets its own Aes object and no encryption state is
		// shared between them.
		Bind<ISymmetricAlgorithm>().To<Aes>();
		Bind<IPccRasterConversionService>().To<PccRasterConversionService>().InSingletonScope();
		Bind<IPccPdfConversionService>().To<PccPdfConversionService>().InSingletonScope();
		Bind<IPccPdfProcessingService>().To<PccPdfProcessingService>().InSingletonScope();
		Bind<IPccVectorConversionService>().To<PccVectorConversionService>().InSingletonScope();
		Bind<IOfficeConversionServiceInfo>().To<OfficeConversionServiceInfo>().InSingletonScope();  
		Bind<IPccWorkFileService>().To<PccWorkFileService>().InSingletonScope();
		Bind<IPccRedactionService>().To<PccRedactionService>().InSingletonScope();
		Bind<IPccErrorReportingService>().To<PccErrorReportingService>().InSingletonScope();
		Bind<IMarkupBurnerRepository>().To<MarkupBurnerRepository>().InSingletonScope();
		// The two IMarkupBurnerService bindings differ only by name, "Backend" and "Canned". A
		// resolution without one of these names would match both and fail.
		Bind<IMarkupBurnerService>().To<MarkupBurnerService>().InSingletonScope().Named("Backend");  
		Bind<IMarkupBurnerService>().To<CannedMarkupBurner>().InSingletonScope().Named("Canned");  
		Bind<IPccOfficeConversionService>().To<PccOfficeConversionService>().InSingletonScope();
		Bind<IPccHtmlConversionService>().To<PccHtmlConversionService>().InSingletonScope();
		Bind<IPccTextService>().To<PccTextService>().InSingletonScope();
		Bind<IDocumentAttributesCreator>().To<DocumentAttributesCreator>().InSingletonScope();
		Bind<IGzipCompressor>().To<GzipCompressor>().InSingletonScope();
		Bind<IPccEmailConversionService>().To<PccEmailConversionService>().InSingletonScope();
		Bind<IDocumentChangesRepository>().To<DocumentChangesRepository>().InSingletonScope();
		Bind<IPccPublicRequestService>().To<PccPublicRequestService>().InSingletonScope();
		Bind<IPccConfigurationService>().To<PccConfigurationService>().InSingletonScope();
		Bind<IConfigurationService>().To<ConfigurationService>().InSingletonScope();
		Bind<IReportAggregator>().To<ReportAggregator>().InSingletonScope();
		Bind<IServiceConfigurationsCache>().To<ServiceConfigurationsCache>().InSingletonScope();
		// The "email" container is a single shared instance.
		Bind<IAttachmentContainerService>().To<EmailContainerService>().InSingletonScope().Named("email");
		// The "pdfPortfolio" container is transient, so each resolution builds a new
		// PdfPortfolioContainerService.
		Bind<IAttachmentContainerService>().To<PdfPortfolioContainerService>().InTransientScope().Named("pdfPortfolio");
		Bind<IAttachmentContainerServiceFactory>().To<AttachmentContainerServiceFactory>().InSingletonScope();
	}
}
