/*
 * Converts a range of pages of a session's document in the background, one page at a time through
 * the vector conversion service, and copies each resulting file into the session's group state.
 * Start reads the caller's log context, launches a Task and returns at once; all work and error
 * handling happen inside that task. The range is clamped to the actual page count. A failed page
 * is logged, may be marked failed, and is reported before the loop moves on; only a
 * TimeoutException from a page stops the remaining pages.
 */
using System;
using System.Threading.Tasks;
using CommonCode;
using NLog;
using Ninject;
using ServiceHost.HttpHandlers.MiveNia;
using MiveNia;

namespace Service.Domain.ConversionTasks
{
    internal class CadConversionTask : ITask
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        private readonly IViewingWorkflowManager viewingWorkflowManager;
        private readonly IServiceLocator serviceLocator;
        private readonly IDocumentFileRepository documentFileRepository;
        private readonly IApplicationConfig applicationConfig;
        private readonly IViewingSessionPropertiesRepository viewingSessionPropertiesRepository;

        public CadConversionTask(
            IViewingWorkflowManager viewingWorkflowManager, 
            IServiceLocator serviceLocator, 
            IDocumentFileRepository documentFileRepository,
            IApplicationConfig applicationConfig,
            IViewingSessionPropertiesRepository viewingSessionPropertiesRepository)
        {
            this.viewingWorkflowManager = viewingWorkflowManager;
            this.serviceLocator = serviceLocator;
            this.documentFileRepository = documentFileRepository;
            this.applicationConfig = applicationConfig;
            this.viewingSessionPropertiesRepository = viewingSessionPropertiesRepository;
        }

        public void Start(ViewingSession viewingSession, string sessionDistinguisher, string conversionGroupName, ConversionOptions options)
        {
            Document redirectedDocument = viewingSession.GetDocument();
            ViewingSessionProperties viewingSessionProperties = viewingSession.GetCreationProperties();

            // Read on the calling thread before the work moves to the background task, then passed
            // to BeginTask as parent ids so the background log task is linked to the request that
            // started it.
            string parentGid = NlogExtensions.GetGid();
            long parentTaskId = NlogExtensions.GetTaskId();
            Task task = new Task(() =>
            {
                ApiV1.InitializeGlobalTimers();

                try
                {
                    using (IStatisticsTimer timer = PccHandler.Kernel.Get<IStatisticsTimer>())
                    {
                        timer.Begin("Time|InternalWorkflow|VectorConversionServiceTask");
                        LogLevel gidLog = LogLevel.Info;
                        // When only the initial pages were requested, the description reads
                        // "Background VCS conversion (start of document)".
                        string gidDescription = String.Format("Background VCS conversion{0}", options.OnlyInitialPages ? " (start of document)" : "");
                        logger.BeginTask(gidLog, gidDescription, parentTaskId, 0, null, parentGid, null, null, 0);

                        timer.AssociateWithViewingSession(viewingSession);

                        // The local source contents are shared by every page request below; if
                        // this call fails, no page is attempted and the outer catch logs the
                        // failure.
                        LocalContentsReference document = this.documentFileRepository.MakeSourceDocumentContentsAvailable(redirectedDocument, options.StopTime);

                        int pages = this.viewingWorkflowManager.GetActualPageCount(redirectedDocument, viewingSession, options.StopTime);
                        // A count of zero or less converts nothing and only logs a warning.
                        if (pages > 0)
                        {
                            // Page numbers are zero-based here, so the last valid one is pages - 1
                            // and a larger LastPage is clamped. For example, LastPage 20 with 8
                            // pages gives lastToProcess 7. If FirstPage is above lastToProcess,
                            // the loop body never runs.
                            int lastToProcess = options.LastPage;
                            if (options.LastPage >= pages)
                            {
                                lastToProcess = pages - 1;
                            }

                            for (int currentPageNumber = options.FirstPage; currentPageNumber <= lastToProcess; currentPageNumber++)
                            {
                                Page currentPage = new Page(redirectedDocument, currentPageNumber);
                                // Declared inside the loop, so each closure captures the page of
                                // its own iteration.
                                Func<int> getPageCount = () =>
                                {
                                    // get the actual page count now for text range checking that the page count has not changed.
                                    return this.viewingWorkflowManager.GetActualPageCount(currentPage.Document, viewingSession, options.StopTime);
                                };

                                string intermediateFile = string.Empty;
                                try
                                {
                                    // The file is copied into group state only when
                                    // RequestSinglePage returns without throwing; a failure in
                                    // either call sends this page to the catch below.
                                    intermediateFile = serviceLocator.PccVectorConversionService.RequestSinglePage(document,
                                    currentPage,
                                    viewingSession,
                                    options.TargetExtension,
                                    options.StopTime,
                                    getPageCount);

                                    viewingWorkflowManager.CopyIntermediateFileToGroupState(viewingSession, intermediateFile,
                                        currentPageNumber, viewingSessionProperties, options.TargetExtension);
                                }
                                catch(Exception ex)
                                {
                                    logger.Error(ex, String.Format("VCS failed to convert page {0} @ {1}", currentPageNumber, redirectedDocument.DocumentID));
                                    var viewingSessionpage = viewingSession.GetPage(currentPageNumber);
                                    // A page that may still be retried is left unmarked. Otherwise
                                    // it is marked failed for the target extension with a
                                    // CannotGeneratePage message.
                                    if (!viewingSessionpage.MayBeRetried())
                                    {
                                        var message = new PageFailedMessage()
                                        {
                                            httpStatus = (int)HttpStatusCodeExtension.CannotGeneratePage,
                                            drarivanErrorNumber = EndUserException.CannotGeneratePage,
                                            endUserMessage = "Unable to generate page."
                                        };
                                        viewingSessionpage.SetFailed(options.TargetExtension, message);
                                    }
                                    TaskHelper.ReportConvertError(viewingSession, ex);

                                    // Rethrowing a timeout leaves the page loop for the outer
                                    // catch, so later pages are not attempted; any other error
                                    // continues with the next page.
                                    if (ex is TimeoutException)
                                    {
                                        throw;
                                    }
                                }
                            }
                        }
                        else
                        {
                            logger.Warn("VCS reported 0 pages");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Catches everything, so no exception leaves the background task and the log
                    // task is still ended below.
                    logger.Error(ex, "VCS conversion task failed");
                }

                logger.EndTask();
            });
            task.Start();
        }
    }
}
