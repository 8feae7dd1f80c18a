/*
 * Builds and starts a pipeline for HTML sources. An HTML conversion task produces a PDF, a page
 * count task backed by the HTML conversion service follows it, and a PDF conversion task converts
 * the pages to the requested target. Every subscription is made before any task is started. A
 * watermarked session with a raster target adds an RCS stage after the PDF stage and turns off
 * copying the PDF stage's output into group state.
 */
using NLog;
using Service.Domain.ConversionTasks;
using MiveNia;
using ServiceHost.HttpHandlers.MiveNia;
using Service.Infrastructure;

namespace Service.Domain.ConversionStrategies
{
    internal class HtmlConversionStrategy : IConversionStrategy
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly IViewingWorkflowManager viewingWorkflowManager;
        private readonly IServiceLocator serviceLocator;
        private readonly IDocumentFileRepository documentFileRepository;
        private readonly IApplicationConfig applicationConfig;

        public HtmlConversionStrategy(IViewingWorkflowManager viewingWorkflowManager, IServiceLocator serviceLocator, IDocumentFileRepository documentFileRepository, IApplicationConfig applicationConfig)
        {
            this.viewingWorkflowManager = viewingWorkflowManager;
            this.serviceLocator = serviceLocator;
            this.documentFileRepository = documentFileRepository;
            this.applicationConfig = applicationConfig;
        }

        public void Start(ViewingSession viewingSession, string sessionDistinguisher, string conversionGroupName, ConversionOptions options)
        {
            logger.Info($"Starting html conversion strategy of {options.SourceExtension} to {options.TargetExtension}");

            HtmlConversionTask htmlConversionTask = new HtmlConversionTask(viewingWorkflowManager, serviceLocator, documentFileRepository, applicationConfig);
            // Given the HTML conversion service directly, not the locator, so page counts come
            // from the same service that converted the page.
            IntermediatePageCountRequestTask pageCountRequestTask = new IntermediatePageCountRequestTask(viewingWorkflowManager, serviceLocator.PccHtmlConversionService, documentFileRepository, applicationConfig);
            PdfcsIntermediateHtmlConversionTask pdfcsIntermediateConversionTask = new PdfcsIntermediateHtmlConversionTask(viewingWorkflowManager, serviceLocator, documentFileRepository, applicationConfig);

            htmlConversionTask.Subscribe(pageCountRequestTask);
            pageCountRequestTask.Subscribe(pdfcsIntermediateConversionTask);

            // The HTML stage always targets pdf and carries the caller's target in
            // IntermediateExtension. For example, a jpg request gives TargetExtension pdf and
            // IntermediateExtension jpg.
            ConversionOptions htmlOptions = new ConversionOptions(options) { IntermediateExtension = options.TargetExtension, TargetExtension = "pdf" };
            // Downstream stages convert from pdf to the caller's original target.
            ConversionOptions finalOptions = new ConversionOptions(options) { IntermediateExtension = options.TargetExtension, SourceExtension = "pdf" };

            if (viewingSession.HasWatermarks && ContentType.IsRaster(options.TargetExtension))
            {
                // Raster output is fixed to png for both source and target, not the caller's
                // raster extension.
                ConversionOptions rasterOptions = new ConversionOptions(options) { SourceExtension = "png", TargetExtension = "png" };
                finalOptions.MustCopyToGroupState = false;        //if rendered to raster (watermarked), do not copy to group state

                RcsIntermediateConversionTask rcsIntermediateConversionTask = new RcsIntermediateConversionTask(viewingWorkflowManager, serviceLocator, documentFileRepository, applicationConfig);
                // The RCS consumer is subscribed and started ahead of the producers, so PDF pages
                // published by the last stage are queued for it.
                pdfcsIntermediateConversionTask.Subscribe(rcsIntermediateConversionTask);
                rcsIntermediateConversionTask.Start(viewingSession, sessionDistinguisher, conversionGroupName, rasterOptions);
            }

            // Upstream stages start first, each already wired to its consumer.
            htmlConversionTask.Start(viewingSession, sessionDistinguisher, conversionGroupName, htmlOptions);
            pageCountRequestTask.Start(viewingSession, sessionDistinguisher, conversionGroupName, finalOptions);
            // The PDF stage shares finalOptions with the page count stage, including any
            // MustCopyToGroupState change made above.
            pdfcsIntermediateConversionTask.Start(viewingSession, sessionDistinguisher, conversionGroupName, finalOptions);
        }
    }
}
