/*
 * Rasterizes intermediate pages produced by an upstream task. As an observer, it queues each
 * IntermediatePageConversionData from OnNext and sets a completion flag on OnCompleted. Start
 * launches a background Task that polls the queue every 50 ms, requests each page from the raster
 * conversion service as an intermediate source, and copies the result into group state. The loop
 * ends once completion is signalled and the queue is empty, or when a timeout is rethrown. This
 * task publishes nothing onward.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Service.Infrastructure;
using MiveNia;
using ServiceHost.HttpHandlers.MiveNia;
using Ninject;
using NLog;
using CommonCode;

namespace Service.Domain.ConversionTasks
{
    internal class RcsIntermediateConversionTask : IObserverTask<IntermediatePageConversionData>, ITask
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        private readonly IViewingWorkflowManager viewingWorkflowManager;
        private readonly IServiceLocator serviceLocator;
        private readonly IDocumentFileRepository documentFileRepository;
        private readonly IApplicationConfig applicationConfig;

        /// <summary>
        /// Written by OnNext on the producer's side and drained by the background loop.
        /// </summary>
        private readonly ConcurrentQueue<IntermediatePageConversionData> pageQueue = new ConcurrentQueue<IntermediatePageConversionData>();
        /// <summary>
        /// Set only by OnCompleted, which the upstream producer calls from EndTransmission.
        /// </summary>
        private bool isComplete;

        public RcsIntermediateConversionTask(IViewingWorkflowManager viewingWorkflowManager, IServiceLocator serviceLocator, IDocumentFileRepository documentFileRepository, IApplicationConfig applicationConfig)
        {
            this.viewingWorkflowManager = viewingWorkflowManager;
            this.serviceLocator = serviceLocator;
            this.documentFileRepository = documentFileRepository;
            this.applicationConfig = applicationConfig;
        }

        public void OnNext(IntermediatePageConversionData value)
        {
            pageQueue.Enqueue(value);
        }

        /// <summary>
        /// Upstream errors do not end the loop; only completion does.
        /// </summary>
        public void OnError(Exception error)
        {
            //Ignored
        }

        public void OnCompleted()
        {
            isComplete = true;
        }

        public void Start(ViewingSession viewingSession, string sessionDistinguisher, string conversionGroupName, ConversionOptions options)
        {
            Document redirectedDocument = viewingSession.GetDocument();
            ViewingSessionProperties viewingSessionProperties = viewingSession.GetCreationProperties();
            string parentGid = CommonCode.NlogExtensions.GetGid();
            // Gid and task id are read before the Task starts so its log entries nest under the
            // caller's task.
            long parentTaskId = CommonCode.NlogExtensions.GetTaskId();
            var task = new Task(() =>
            {
                //Initialize Global Timers for this task thread pool
                ApiV1.InitializeGlobalTimers();
                using (IStatisticsTimer statsTimer = PccHandler.Kernel.Get<IStatisticsTimer>())
                {
                    statsTimer.Begin("Time|InternalWorkflow|RasterConversionServerTask");
                    try
                    {
                        string pageType = options.OnlyInitialPages ? " (start of document)" : "";
                        string description = $"Background RCS Intermediate conversion{pageType}";
                        logger.BeginTask(LogLevel.Info, description, parentTaskId, 0, null, parentGid);

                        // The statsTimer must be associated with the viewing session such that the ViewerTrace has the correct timings
                        statsTimer.AssociateWithViewingSession(viewingSession);

                        // Pages queued before completion are still processed. For example, if two
                        // pages are queued when OnCompleted arrives, both are converted before the
                        // loop exits.
                        while (!(isComplete && pageQueue.IsEmpty))
                        {
                            if (pageQueue.TryDequeue(out var intermediatePageConversionData))
                            {
                                int pageNumber = intermediatePageConversionData.PageNumber;
                                var currentPage = new Page(redirectedDocument, pageNumber);
                                // Takes the file published upstream, not the original source
                                // document.
                                string pdfSourceFilename = intermediatePageConversionData.SourceFileName;

                                try
                                {
                                    // PageSourceType.Intermediate marks the input as an upstream
                                    // output, and the page count is supplied lazily through the
                                    // callback.
                                    string pdfFinalFilename = serviceLocator.PccRasterConversionService.RequestSinglePage(pdfSourceFilename, currentPage,
                                        viewingSession, options.TargetExtension, options.StopTime, PageSourceType.Intermediate,
                                        () => viewingWorkflowManager.GetActualPageCount(currentPage.Document, viewingSession, options.StopTime));

                                    // Copied under the target extension; the strategies set this
                                    // to png for watermarked raster output.
                                    viewingWorkflowManager.CopyIntermediateFileToGroupState(viewingSession, pdfFinalFilename, pageNumber, viewingSessionProperties, options.TargetExtension);
                                }
                                catch (Exception e)
                                {
                                    logger.Error(e, $"RCS failed to convert intermediate raster page {pageNumber} @ {redirectedDocument.DocumentID}");

                                    // Pages that may still be retried are left unmarked; others
                                    // are marked failed with status 580.
                                    var finalPage = viewingSession.GetPage(pageNumber);
                                    if (!finalPage.MayBeRetried())
                                    {
                                        PageFailedMessage pfm = new PageFailedMessage();
                                        pfm.httpStatus = 580;                                   //set pdftron specific error
                                        pfm.drarivanErrorNumber = EndUserException.CannotGeneratePage;
                                        pfm.endUserMessage = "Unable to generate page.";
                                        finalPage.SetFailed(options.TargetExtension, pfm);
                                    }

                                    TaskHelper.ReportConvertError(viewingSession, e);

                                    // A timeout leaves the loop through the outer catch, so any
                                    // remaining queued pages are never rasterized. Other errors
                                    // continue with the next page.
                                    if (e is TimeoutException)
                                        throw;
                                }
                            }

                            // Sleeps on every pass, so an empty queue is re-checked every 50 ms.
                            Thread.Sleep(50);
                        }
                    }
                    catch (Exception e)
                    {
                        // Catches the rethrown timeout as well as setup errors, so the Task itself
                        // does not end faulted.
                        logger.Error(e, "RCS Intermediate Conversion task failed");
                    }
                }
                logger.EndTask();
            });
            task.Start();
        }
    }
}
