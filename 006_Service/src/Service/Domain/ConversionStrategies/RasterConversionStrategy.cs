/*
 * Starts a raster conversion by creating one RcsConversionTask from the injected workflow manager,
 * service locator, document file repository and configuration. It then starts that task with the
 * caller's session, distinguisher, group name and options unchanged. There is no intermediate
 * task, no watermark check and no options copy, unlike the PDF strategy.
 */
using MiveNia;
using Service.Domain.ConversionTasks;
using System.Security.Cryptography;
using NLog;
using ServiceHost.HttpHandlers.MiveNia;

namespace Service.Domain.ConversionStrategies
{
    /// <summary>
    /// Strategy for handling raster conversions.
    /// </summary>
    internal class RasterConversionStrategy : IConversionStrategy
    {

        #region Fields
        /// <summary>
        /// These are held only to construct the task in Start, which creates a new task on each
        /// call.
        /// </summary>
        private readonly IViewingWorkflowManager viewingWorkflowManager;
        private readonly MiveNia.IServiceLocator serviceLocator;
        private readonly ServiceHost.HttpHandlers.MiveNia.IDocumentFileRepository documentFileRepository;
        private readonly MiveNia.IApplicationConfig applicationConfig;

        private static Logger logger = LogManager.GetCurrentClassLogger();
        #endregion

        #region Constructors
        public RasterConversionStrategy(IViewingWorkflowManager viewingWorkflowManager, MiveNia.IServiceLocator serviceLocator,
            ServiceHost.HttpHandlers.MiveNia.IDocumentFileRepository documentFileRepository, MiveNia.IApplicationConfig applicationConfig)
        {
            this.viewingWorkflowManager = viewingWorkflowManager;
            this.serviceLocator = serviceLocator;
            this.documentFileRepository = documentFileRepository;
            this.applicationConfig = applicationConfig;
        }
        #endregion

        #region IConversionStrategy Members
        public void Start(ViewingSession viewingSession, string sessionDistinguisher, string conversionGroupName, ConversionOptions options)
        {
            // The log line records OnlyInitialPages and the source and target extensions; no other
            // option is examined here.
            logger.Info("Starting raster conversion strategy{0} of {1} to {2}", options.OnlyInitialPages ? " (start of document)" : "",
                options.SourceExtension, options.TargetExtension);

            // The task receives the same four dependencies this strategy was built with.
            var rootTask = new RcsConversionTask(viewingWorkflowManager, serviceLocator, documentFileRepository, applicationConfig);
            
            rootTask.Start(viewingSession, sessionDistinguisher, conversionGroupName, options);
        }

        #endregion
    }
}
