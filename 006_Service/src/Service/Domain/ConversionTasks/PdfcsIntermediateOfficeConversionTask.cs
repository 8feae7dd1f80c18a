/*
 * Converts per-page Office conversion output through the PDF conversion service on a background
 * Task. OnNext queues pages, and OnCompleted sets a flag. The Start loop polls the queue every 50
 * ms until the flag is set and the queue is empty. Each successfully converted page is published
 * downstream through Update, and EndTransmission runs in a finally block, so downstream observers
 * are completed whether the loop ends normally or by an exception.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using MiveNia;
using ServiceHost.HttpHandlers.MiveNia;
using Ninject;
using NLog;
using Service.Infrastructure;
using CommonCode;

namespace Service.Domain.ConversionTasks
{
    internal class PdfcsIntermediateOfficeConversionTask : AbstractConversionTask<IntermediatePageConversionData,OfficeConversionData>
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        private readonly IViewingWorkflowManager viewingWorkflowManager;
        private readonly IServiceLocator serviceLocator;
        private readonly IDocumentFileRepository documentFileRepository;
        private readonly IApplicationConfig applicationConfig;

        /// <summary>
        /// Filled by OnNext on the producer's side and drained by the background loop, so it must
        /// tolerate concurrent access.
        /// </summary>
        private readonly ConcurrentQueue<OfficeConversionData> pageQueue = new ConcurrentQueue<OfficeConversionData>();

        /// <summary>
        /// Set only by OnCompleted; the loop exits only once this is true and the queue is also
        /// empty.
        /// </summary>
        private bool isComplete;

        public PdfcsIntermediateOfficeConversionTask(IViewingWorkflowManager viewingWorkflowManager, IServiceLocator serviceLocator, IDocumentFileRepository documentFileRepository, IApplicationConfig applicationConfig)
        {
            this.viewingWorkflowManager = viewingWorkflowManager;
            this.serviceLocator = serviceLocator;
            this.documentFileRepository = documentFileRepository;
            this.applicationConfig = applicationConfig;
        }

        public override void OnNext(OfficeConversionData value)
        {
            pageQueue.Enqueue(value);
        }

        /// <summary>
        /// Producer errors do not end the loop; only OnCompleted does.
        /// </summary>
        public override void OnError(Exception error)
        {
            //Ignored
        }

        public override void OnCompleted()
        {
            isComplete = true;
        }

        public override void Start(ViewingSession viewingSession, string sessionDistinguisher, string conversionGroupName, ConversionOptions options)
        {
            Document redirectedDocument = viewingSession.GetDocument();
            ViewingSessionProperties viewingSessionProperties = viewingSession.GetCreationProperties();
            // Gid and task id are read on the calling thread so the background task can log under
            // the caller's context.
            string parentGid = CommonCode.NlogExtensions.GetGid();
            long parentTaskId = CommonCode.NlogExtensions.GetTaskId();
            // The Task is created here and started only after construction, at the end of Start.
            Task task = new Task(() =>
            {
                //Initialize Global Timers for this task thread pool
                ApiV1.InitializeGlobalTimers();

                try
                {
                    using (IStatisticsTimer statsTimer = PccHandler.Kernel.Get<IStatisticsTimer>())
                    {
                        statsTimer.Begin("Time|InternalWorkflow|FormatConversion");
                        logger.BeginTask(LogLevel.Info, "Monitoring for document pdf conversion of Office Conversion Service output", parentTaskId, 0, null, parentGid);
                        //The statsTimer must be associated with the viewing session such that the ViewerTrace has the correct timings
                        statsTimer.AssociateWithViewingSession(viewingSession);

                        // Pages enqueued before OnCompleted are still drained. For example, with
                        // three pages queued and completion signalled, the loop runs until all
                        // three are dequeued.
                        while (!(isComplete && pageQueue.IsEmpty))
                        {
                            if (pageQueue.TryDequeue(out var officeConversionData))
                            {
                                var pageNumber = officeConversionData.PageNumber;
                                string pdfSourceFilename = officeConversionData.FileName;

                                Page currentPage = new Page(redirectedDocument, pageNumber);
                                string pdfFinalFilename = String.Empty;

                                try
                                {
                                    // The page count is passed as a callback, so
                                    // GetActualPageCount runs only if the service invokes it.
                                    pdfFinalFilename = serviceLocator.PccPdfConversionService.RequestSinglePage(pdfSourceFilename, currentPage,
                                    viewingSession, options.TargetExtension, true, options.StopTime, () => viewingWorkflowManager.GetActualPageCount(currentPage.Document, viewingSession, options.StopTime));

                                    // Copies both the converted file under the target extension
                                    // and its pdf source under the source extension.
                                    if (options.MustCopyToGroupState) //do not copy when converting to PDF when rendering to raster (watermarking)
                                    {
                                        viewingWorkflowManager.CopyIntermediateFileToGroupState(viewingSession, pdfFinalFilename, pageNumber, viewingSessionProperties, options.TargetExtension);
                                        viewingWorkflowManager.CopyIntermediateFileToGroupState(viewingSession, pdfSourceFilename, pageNumber, viewingSessionProperties, options.SourceExtension);
                                    }

                                    // Only successful pages are forwarded; a failed page is logged
                                    // and reported but never published downstream.
                                    Update(new IntermediatePageConversionData(pdfFinalFilename, pageNumber));
                                }
                                catch (Exception e)
                                {
                                    logger.Error(e, $"Conversion Service failed to convert Office Conversion Server page {pageNumber} @ {redirectedDocument.DocumentID}");

                                    // Pages that may still be retried are left unmarked; others
                                    // are marked failed with status 580 and a generic end-user
                                    // message.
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

                                    // A timeout leaves the loop through the outer catch and
                                    // abandons any pages still queued. Any other error moves on to
                                    // the next page.
                                    if (e is TimeoutException)
                                        throw;
                                }
                            }

                            // Sleeps on every iteration, including after a converted page, so each
                            // page costs at least 50 ms on top of its conversion.
                            Thread.Sleep(50);
                        }
                    }
                }
                catch (Exception e)
                {
                    logger.Error(e, "Conversion Service final output task failed");
                }
                finally
                {
                    // Downstream observers, such as a raster task subscribed to this stage, get
                    // OnCompleted even after a timeout, so their own loops can finish.
                    EndTransmission();
                }
                // The log task is closed after the finally block, on success and failure alike.
                logger.EndTask();
            });
            task.Start();
        }
    }
}
