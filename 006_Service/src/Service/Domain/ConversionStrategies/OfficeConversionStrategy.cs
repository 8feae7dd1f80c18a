/*
 * Wires injected tasks into the Office conversion pipeline and starts them. The page count task
 * feeds the document conversion task, which feeds the PDF intermediate task. For watermarked
 * sessions with raster targets, the raster task is attached after the PDF stage. Comparison
 * sessions also get a change count task feeding a change extraction task. The tasks are
 * constructor-injected rather than created per call, so repeated Start calls on one strategy
 * object reuse the same task instances.
 */
using System;
using NLog;

using Service.Domain.ConversionTasks;
using Service.Infrastructure;

namespace Service.Domain.ConversionStrategies
{
    internal class OfficeConversionStrategy : IConversionStrategy
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// First producer: its page count results flow into documentConversionTask.
        /// </summary>
        private readonly IObservableTask<PageCountRequestData> pageCountTask;
        /// <summary>
        /// Consumes OfficeConversionData and publishes IntermediatePageConversionData, which the
        /// raster task reads when watermarking.
        /// </summary>
        private readonly IConversionTask<IntermediatePageConversionData, OfficeConversionData> pdfcsIntermediateConversionTask;
        /// <summary>
        /// Consumes page count data and publishes per-page Office output to the PDF stage.
        /// </summary>
        private readonly IConversionTask<OfficeConversionData, PageCountRequestData> documentConversionTask;
        /// <summary>
        /// Used only for watermarked sessions with a raster target.
        /// </summary>
        private readonly IObserverTask<IntermediatePageConversionData> rasterConversionTask;

        /// <summary>
        /// Used only when the session type is Comparison, together with changesExtractionTask.
        /// </summary>
        private readonly IObservableTask<DocumentChangeCountData> changeCountTask;
        private readonly IObserverTask<DocumentChangeCountData> changesExtractionTask;

        public OfficeConversionStrategy
        (
            IObservableTask<PageCountRequestData> pageCountTask,
            IConversionTask<IntermediatePageConversionData, OfficeConversionData> pdfcsIntermediateConversionTask,
            IConversionTask<OfficeConversionData, PageCountRequestData> documentConversionTask,
            IObserverTask<IntermediatePageConversionData> rasterConversionTask,
            IObservableTask<DocumentChangeCountData> changeCountTask,
            IObserverTask<DocumentChangeCountData> changesExtractionTask
        )
        {
            this.pageCountTask = pageCountTask;
            this.pdfcsIntermediateConversionTask = pdfcsIntermediateConversionTask;
            this.documentConversionTask = documentConversionTask;
            this.rasterConversionTask = rasterConversionTask;
            this.changeCountTask = changeCountTask;
            this.changesExtractionTask = changesExtractionTask;
        }

        public void Start(ViewingSession viewingSession, string sessionDistinguisher, string conversionGroupName, ConversionOptions options)
        {
            logger.Info($"Starting office conversion strategy" + (options.OnlyInitialPages ? " (start of document)" : "")
                + $" of {options.SourceExtension} to {options.TargetExtension}");

            // These casts need the injected objects to also implement IObserver of the upstream
            // data type; if one does not, the cast throws InvalidCastException before any task
            // starts.
            documentConversionTask.Subscribe((IObserver<OfficeConversionData>) pdfcsIntermediateConversionTask);

            var pageCountSubscriber = (IObserver<PageCountRequestData>) documentConversionTask;
            // Page count results drive the document conversion, so this subscription must exist
            // before pageCountTask starts.
            pageCountTask.Subscribe(pageCountSubscriber);

            // The document and page count stages target pdf and keep the caller's target in
            // IntermediateExtension.
            ConversionOptions officeOptions = new ConversionOptions(options) { IntermediateExtension = options.TargetExtension, TargetExtension = "pdf" };
            // Only the PDF stage uses finalOptions, reading pdf and writing the caller's target.
            ConversionOptions finalOptions = new ConversionOptions(options) { IntermediateExtension = options.TargetExtension, SourceExtension = "pdf" };

            if (viewingSession.HasWatermarks && ContentType.IsRaster(options.TargetExtension))
            {
                // The raster stage reads and writes png, whatever raster format was requested.
                ConversionOptions rasterOptions = new ConversionOptions(options) { SourceExtension = "png", TargetExtension = "png" };
                finalOptions.MustCopyToGroupState = false;        //if rendered to raster (watermarked), do not copy to group state

                // The raster task is subscribed and started before the producers, so it is
                // draining its queue when the first PDF page is published.
                pdfcsIntermediateConversionTask.Subscribe((IObserver<IntermediatePageConversionData>) rasterConversionTask);
                rasterConversionTask.Start(viewingSession, sessionDistinguisher, conversionGroupName, rasterOptions);
            }

            documentConversionTask.Start(viewingSession, sessionDistinguisher, conversionGroupName, officeOptions);
            // The page count task starts after its subscriber, so its results have somewhere to
            // go.
            pageCountTask.Start(viewingSession, sessionDistinguisher, conversionGroupName, officeOptions);
            pdfcsIntermediateConversionTask.Start(viewingSession, sessionDistinguisher, conversionGroupName, finalOptions);

            //Start the conversion of change data if the session compares documents
            if (viewingSession.GetSessionType() == ViewingSessionType.Comparison)
            {
                // The comparison tasks get an unmodified copy of the caller's options.
                ConversionOptions compareOptions = new ConversionOptions(options);

                // Change counts feed change extraction; the consumer is subscribed before either
                // comparison task starts.
                changeCountTask.Subscribe((IObserver<DocumentChangeCountData>) changesExtractionTask);
                changeCountTask.Start(viewingSession, sessionDistinguisher, conversionGroupName, compareOptions);
                changesExtractionTask.Start(viewingSession, sessionDistinguisher, conversionGroupName, compareOptions);
            }
        }
    }
}
