/*
 * Starts a PDF conversion by building a PdfcsConversionTask as the root task. When the session has
 * watermarks and the target extension is raster, it first creates an RcsIntermediateConversionTask
 * with png source and target options, subscribes it to the root task and starts it. The root task
 * is started last in every case, using options built from the caller's.
 */
using MiveNia;
using Service.Domain.ConversionTasks;
using Service.Infrastructure;
using System;
using NLog;
using ServiceHost.HttpHandlers.MiveNia;

namespace Service.Domain.ConversionStrategies
{
    //Strategy for handling conversion from pdf
    internal class PdfConversionStrategy : IConversionStrategy
    {

        #region Fields
        /// <summary>
        /// These dependencies are passed unchanged to each task created in Start. Only the root
        /// task also receives the viewing session properties repository.
        /// </summary>
        private readonly IViewingWorkflowManager viewingWorkflowManager;
        private readonly MiveNia.IServiceLocator serviceLocator;
        private readonly ServiceHost.HttpHandlers.MiveNia.IDocumentFileRepository documentFileRepository;
        private readonly MiveNia.IApplicationConfig applicationConfig;
        private readonly ServiceHost.HttpHandlers.MiveNia.IViewingSessionPropertiesRepository viewingSessionPropertiesRepository;

        private static Logger logger = LogManager.GetCurrentClassLogger();
        #endregion

        #region Constructors

        public PdfConversionStrategy(IViewingWorkflowManager viewingWorkflowManager, MiveNia.IServiceLocator serviceLocator,
            ServiceHost.HttpHandlers.MiveNia.IDocumentFileRepository documentFileRepository, MiveNia.IApplicationConfig applicationConfig,
            ServiceHost.HttpHandlers.MiveNia.IViewingSessionPropertiesRepository viewingSessionPropertiesRepository)
        {
            this.viewingWorkflowManager = viewingWorkflowManager;
            this.serviceLocator = serviceLocator;
            this.documentFileRepository = documentFileRepository;
            this.applicationConfig = applicationConfig;
            this.viewingSessionPropertiesRepository = viewingSessionPropertiesRepository;
        }
        #endregion

        #region IConversionStrategy Members

        public void Start(ViewingSession viewingSession, string sessionDistinguisher, string conversionGroupName, ConversionOptions options)
        {
            Service.Domain.ConversionTasks.PdfcsConversionTask rootTask = null;

            // OnlyInitialPages only changes the wording of this log line; the flag otherwise
            // travels on in the options.
            logger.Info("Starting PDF conversion strategy{0} of {1} to {2}", options.OnlyInitialPages ? " (start of document)" : "",
                options.SourceExtension, options.TargetExtension);

            rootTask = new PdfcsConversionTask(viewingWorkflowManager, serviceLocator, documentFileRepository, applicationConfig, 
                viewingSessionPropertiesRepository);


            // The root task gets its own options object built from the caller's. In the watermark
            // case, MustCopyToGroupState is set to false on it before the root starts.
            ConversionOptions printjobRootOptions = new ConversionOptions(options);
            // The branch needs both conditions: a session without watermarks, or a target that
            // ContentType.IsRaster rejects, runs the root task alone.
            if (viewingSession.HasWatermarks && ContentType.IsRaster(options.TargetExtension))
            {
                //Intermediate conversion will be from .pdf to .png
                ConversionOptions intermediateOptions = new ConversionOptions(options)
                {
                    SourceExtension = "png",
                    TargetExtension = "png"
                };
                //none of PDFC->PNG, RCS->PNG should copy to original dist-key
                printjobRootOptions.MustCopyToGroupState = false;
                RcsIntermediateConversionTask intermediateTask = new RcsIntermediateConversionTask(viewingWorkflowManager, serviceLocator,
                    documentFileRepository, applicationConfig);
                // The subscription is made, and the intermediate task is started, before
                // rootTask.Start runs below.
                rootTask.Subscribe(intermediateTask);
                intermediateTask.Start(viewingSession, sessionDistinguisher, conversionGroupName, intermediateOptions);
            }
            rootTask.Start(viewingSession, sessionDistinguisher, conversionGroupName, printjobRootOptions);
        }

        #endregion
    }
}
