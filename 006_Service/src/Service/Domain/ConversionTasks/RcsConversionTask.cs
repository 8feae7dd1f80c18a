/*
 * Rasterizes a range of pages of the original source document on a background Task using the
 * raster conversion service. It makes the source file available, reads the page count from the
 * JSON document attributes, clamps the requested last page to that count, and converts pages one
 * at a time. Each result is copied into group state. This task has no queue or observers; its page
 * range comes entirely from the options.
 */
using System;
using System.Threading.Tasks;
using NLog;
using Newtonsoft.Json;
using CommonCode;
using Ninject;
using MiveNia;
using ServiceHost.HttpHandlers.MiveNia;
using Service.Infrastructure;

namespace Service.Domain.ConversionTasks
{
    internal class RcsConversionTask : ITask
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        private readonly IViewingWorkflowManager viewingWorkflowManager;
        private readonly IServiceLocator serviceLocator;
        private readonly IDocumentFileRepository documentFileRepository;
        private readonly IApplicationConfig applicationConfig;

        public RcsConversionTask(IViewingWorkflowManager viewingWorkflowManager, IServiceLocator serviceLocator, IDocumentFileRepository documentFileRepository, IApplicationConfig applicationConfig)
        {
            this.viewingWorkflowManager = viewingWorkflowManager;
            this.serviceLocator = serviceLocator;
            this.documentFileRepository = documentFileRepository;
            this.applicationConfig = applicationConfig;
        }

        public void Start(ViewingSession viewingSession, string sessionDistinguisher, string conversionGroupName, ConversionOptions options)
        {
            Document redirectedDocument = viewingSession.GetDocument();
            ViewingSessionProperties viewingSessionProperties = viewingSession.GetCreationProperties();
            string parentGid = CommonCode.NlogExtensions.GetGid();
            // Captured on the calling thread so the background task logs under the caller's gid
            // and task id.
            long parentTaskId = CommonCode.NlogExtensions.GetTaskId();

            Task task = new Task(() =>
            {
                // Initialize Global Timers for this task thread pool
                ApiV1.InitializeGlobalTimers();
                using (IStatisticsTimer statsTimer = PccHandler.Kernel.Get<IStatisticsTimer>())
                {
                    statsTimer.Begin("Time|InternalWorkflow|RasterConversionServerTask");
                    try
                    {
                        string pageType = options.OnlyInitialPages ? " (start of document)" : "";
                        string description = $"Background RCS conversion{pageType}";
                        logger.BeginTask(LogLevel.Info, description, parentTaskId, 0, null, parentGid);

                        //The statsTimer must be associated with the viewing session such that the ViewerTrace has the correct timings
                        statsTimer.AssociateWithViewingSession(viewingSession);

                        // The source must be available before any page request; if this throws,
                        // the outer catch logs it and no pages are converted.
                        string sourceFileName = documentFileRepository.MakeSourceDocumentAvailable(redirectedDocument, options.StopTime);

                        //get PageCount
                        string responseDAPC = viewingWorkflowManager.GetDocumentAttributes_PageCount(viewingSession, 100, options.StopTime);
                        // The page count response is a JSON string and is deserialized into
                        // DocumentFileAttributes.
                        DocumentFileAttributes daPC = JsonConvert.DeserializeObject<DocumentFileAttributes>(responseDAPC);

                        int pageCount = daPC.PageCount;




                        // A count of zero or less skips conversion and only logs a warning.
                        if (pageCount > 0)
                        {
                            // Page numbers are zero-based, so the last valid page is pageCount -
                            // 1. For example, pageCount 10 with LastPage 25 converts FirstPage
                            // through 9.
                            int lastPageConvert = options.LastPage;
                            if (options.LastPage >= pageCount)
                            {
                                lastPageConvert = pageCount - 1;
                            }

                            // FirstPage is not clamped; if it is above lastPageConvert, the loop
                            // runs zero times.
                            for (int i = options.FirstPage; i <= lastPageConvert; i++)
                            {
                                var currentPage = new Page(redirectedDocument, i);

                                // Built per page so the callback refers to this iteration's page.
                                Func<int> PageCountFunc = () => viewingWorkflowManager.GetActualPageCount(currentPage.Document, viewingSession, options.StopTime);

                                string fileName = string.Empty;
                                try
                                {
                                    // PageSourceType.Original marks the request as coming from the
                                    // source document rather than an intermediate file.
                                    fileName = serviceLocator.PccRasterConversionService.RequestSinglePage(sourceFileName, currentPage, viewingSession, options.TargetExtension, options.StopTime, PageSourceType.Original, PageCountFunc);
                                    // Runs only if the request succeeded; a throwing request skips
                                    // the copy.
                                    viewingWorkflowManager.CopyIntermediateFileToGroupState(viewingSession, fileName, i, viewingSessionProperties, options.TargetExtension);
                                }
                                catch (Exception e)
                                {
                                    logger.Error(e, $"RCS failed to convert page {i} @ {redirectedDocument.DocumentID}");

                                    // Pages that may still be retried are left unmarked; others
                                    // are marked failed with status 580.
                                    var finalPage = viewingSession.GetPage(i);
                                    if (!finalPage.MayBeRetried())
                                    {
                                        PageFailedMessage pfm = new PageFailedMessage();
                                        pfm.httpStatus = 580;                                   //set pdftron specific error
                                        pfm.drarivanErrorNumber = EndUserException.CannotGeneratePage;
                                        pfm.endUserMessage = "Unable to generate page.";
                                        finalPage.SetFailed(options.TargetExtension, pfm);
                                    }

                                    // Errors here are reported with the PageText prefix, unlike
                                    // the intermediate tasks, which use PageConvert.
                                    TaskHelper.ReportTextError(viewingSession, e);

                                    // A timeout stops the page loop and leaves later pages
                                    // unconverted, but the task ends without reaching the outer
                                    // error log. Other errors continue with the next page.
                                    if (e is TimeoutException)
                                        break;
                                }
                            }
                        }
                        else
                        {
                            logger.Warn($"RCS reported 0 pages");
                        }
                    }
                    catch (Exception e)
                    {
                        logger.Error(e, "RCS conversion task failed");
                    }
                }
                // Runs after the timer is disposed, whether or not an error was caught.
                logger.EndTask();

            });
            task.Start();
        }
    }
}
