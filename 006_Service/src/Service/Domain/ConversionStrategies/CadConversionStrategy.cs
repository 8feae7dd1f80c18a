/*
 * Picks and starts the conversion pipeline for CAD source documents. When the session has
 * watermarks and the requested target is a raster format, a CAD intermediate task is chained to an
 * RCS intermediate task that rasterizes its pages. Otherwise a single CadConversionTask does the
 * whole job. In the chained case, the consumer is subscribed and started before the producer
 * starts, so no published page is missed.
 */
using NLog;
using Service.Domain.ConversionTasks;
using MiveNia;
using ServiceHost.HttpHandlers.MiveNia;

using Service.Infrastructure;

namespace Service.Domain.ConversionStrategies
{
    internal class CadConversionStrategy : IConversionStrategy
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        private readonly IViewingWorkflowManager viewingWorkflowManager;
        private readonly IServiceLocator serviceLocator;
        private readonly IDocumentFileRepository documentFileRepository;
        private readonly IApplicationConfig applicationConfig;
        /// <summary>
        /// Only the plain, non-watermarked path passes this repository on; the two watermark-path
        /// tasks are built without it.
        /// </summary>
        private readonly IViewingSessionPropertiesRepository viewingSessionPropertiesRepository;

        public CadConversionStrategy(IViewingWorkflowManager viewingWorkflowManager, IServiceLocator serviceLocator, IDocumentFileRepository documentFileRepository, IApplicationConfig applicationConfig, IViewingSessionPropertiesRepository viewingSessionPropertiesRepository)
        {
            this.viewingWorkflowManager = viewingWorkflowManager;
            this.serviceLocator = serviceLocator;
            this.documentFileRepository = documentFileRepository;
            this.applicationConfig = applicationConfig;
            this.viewingSessionPropertiesRepository = viewingSessionPropertiesRepository;
        }

        public void Start(ViewingSession viewingSession, string sessionDistinguisher, string conversionGroupName, ConversionOptions options)
        {
            // Watermarks are applied at the raster stage, so only raster targets take the two-step
            // route. A session with watermarks but a non-raster target falls through to the plain
            // CAD task below.
            if (viewingSession.HasWatermarks && ContentType.IsRaster(options.TargetExtension))
            {
                logger.Info($"Starting CAD to watermarked raster conversion strategy" + (options.OnlyInitialPages ? " (start of document)" : "")
                     + $" of {options.SourceExtension} to {options.TargetExtension}");

                // Both extensions are set to the requested target, so the RCS stage treats
                // incoming pages as already in that format. For example, a png target gives png in
                // and png out.
                ConversionOptions rasterOptions = new ConversionOptions(options) { SourceExtension = options.TargetExtension, TargetExtension = options.TargetExtension };

                CadIntermediateConversionTask cadConversionTask = new CadIntermediateConversionTask(viewingWorkflowManager, serviceLocator, documentFileRepository, applicationConfig);
                RcsIntermediateConversionTask rcsIntermediateConversionTask = new RcsIntermediateConversionTask(viewingWorkflowManager, serviceLocator, documentFileRepository, applicationConfig);

                // Subscribing before either Start means every page the CAD task publishes reaches
                // the RCS task's queue.
                cadConversionTask.Subscribe(rcsIntermediateConversionTask);
                // The RCS task gets rasterOptions, while the CAD task below gets the caller's
                // unchanged options.
                rcsIntermediateConversionTask.Start(viewingSession, sessionDistinguisher, conversionGroupName, rasterOptions);

                cadConversionTask.Start(viewingSession, sessionDistinguisher,conversionGroupName, options);
                // Returning here keeps the plain CAD task from also running for the same request.
                return;
            }

            logger.Info($"Starting CAD conversion strategy" + (options.OnlyInitialPages ? " (start of document)" : "")
                + $" of {options.SourceExtension} to {options.TargetExtension}");

            CadConversionTask task = new CadConversionTask(viewingWorkflowManager, serviceLocator, documentFileRepository, applicationConfig, viewingSessionPropertiesRepository);
            task.Start(viewingSession, sessionDistinguisher, conversionGroupName, options);
        }
    }
}
