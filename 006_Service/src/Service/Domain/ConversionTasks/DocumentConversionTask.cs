/*
 * Converts a range of pages through the document conversion service in a background task, copies
 * each page into group state and publishes it to observers. At the same time it observes a
 * page-count source to learn where the document ends. OnNext and OnCompleted write pageCount and
 * its two flags, and the page loop reads them. When a page fails, the loop waits for the count
 * source, so a failure past the real end stops the run without reporting an error. Password and
 * page-limit errors mark the session and abort the whole run; the transmission is ended on every
 * path.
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
    internal class DocumentConversionTask : AbstractConversionTask<OfficeConversionData, PageCountRequestData>
    {
        private static NLog.Logger logger = LogManager.GetCurrentClassLogger();
        private IViewingWorkflowManager viewingWorkflowManager;
        private readonly IServiceLocator serviceLocator;
        private IDocumentFileRepository documentFileRepository;
        private IViewingSessionPropertiesRepository viewingSessionPropertiesRepository;
        /// <summary>
        /// True once OnNext has delivered a count.
        /// </summary>
        private bool receivedPageCount;
        private int pageCount = int.MaxValue; // the DCS wasn't designed with this in mind, it will generate the underlying data as if you told it your page count
        /// <summary>
        /// Set by OnCompleted. If receivedPageCount is still false at that point, the count source
        /// finished without giving a count.
        /// </summary>
        private bool pageCountTaskComplete;

        /// <summary>
        /// True once the current time, in milliseconds from the fixed epoch used by stopTime, is
        /// past stopTime.
        /// </summary>
        private bool IsTimedOut(long stopTime)
        {
            return stopTime < (long)(DateTime.UtcNow - new DateTime(2013, 1, 1)).TotalMilliseconds;
        }

        /// <summary>
        /// The milliseconds remaining until stopTime: 2000 ms ahead gives 2000, and a stop time
        /// already past gives a negative value.
        /// </summary>
        private int TimeoutFromStopTime(long stopTime)
        {
            return (int)(stopTime - (long)(DateTime.UtcNow - new DateTime(2013, 1, 1)).TotalMilliseconds);
        }

        public DocumentConversionTask(IViewingWorkflowManager viewingWorkflowManager,
            IServiceLocator serviceLocator, IDocumentFileRepository documentFileRepository,
            IViewingSessionPropertiesRepository viewingSessionPropertiesRepository)
        {
            this.viewingWorkflowManager = viewingWorkflowManager;
            this.serviceLocator = serviceLocator;
            this.documentFileRepository = documentFileRepository;
            this.viewingSessionPropertiesRepository = viewingSessionPropertiesRepository;
        }

        public override void Start(ViewingSession viewingSession, string sessionDistinguisher, string conversionGroupName, ConversionOptions options)
        {
            Document redirectedDocument = viewingSession.GetDocument();
            ViewingSessionProperties viewingSessionProperties = viewingSession.GetCreationProperties();

            string parentGid = NlogExtensions.GetGid();
            long parentTaskId = NlogExtensions.GetTaskId();
            Task task = new Task(() =>
            {
                ApiV1.InitializeGlobalTimers();

                using (IStatisticsTimer timer = PccHandler.Kernel.Get<IStatisticsTimer>())
                {
                    timer.Begin("Time|InternalWorkflow|ConversionServiceTask");
                    try
                    {
                        LogLevel gidLog = LogLevel.Info;
                        string gidDescription = String.Format("Background DCS conversion{0}", options.OnlyInitialPages ? " (start of document)" : "");
                        logger.BeginTask(gidLog, gidDescription, parentTaskId, 0, null, parentGid, null, null, 0);

                        timer.AssociateWithViewingSession(viewingSession);

                        // One conversion context serves the whole run. It is obtained within the
                        // time left before the stop time, and its id goes with every page request.
                        DocumentConversionContext conversionContext
                            = viewingSession.GetDocumentConversionContext(TimeoutFromStopTime(options.StopTime));

                        // The loop is bounded only by LastPage; once a count has arrived, the
                        // check below enforces the document's end.
                        for (int currentPageNumber = options.FirstPage;
                            currentPageNumber <= options.LastPage;
                            currentPageNumber++)
                        {
                            // Page numbers are zero-based: with a count of 5, page 5 is the first
                            // one past the end, so the loop stops there without requesting it.
                            if (receivedPageCount && currentPageNumber >= pageCount)
                            {
                                logger.Info("End of document reached. Pages=" + pageCount.ToString());
                                break;
                            }

                            Page currentPage = new Page(redirectedDocument, currentPageNumber);
                            string originalConvertedPageFile = string.Empty;
                            try
                            {
                                // Marked as requested before the call; the general catch clears
                                // this mark if the conversion fails.
                                viewingSession.SetPageRequested(currentPage.ZeroBasedPageNumber);

                                PccHandler.Kernel.Get<IStatisticsRepository>().SendCounter("Counter.DcsPageConversion", 1);
                                originalConvertedPageFile = serviceLocator.PccDocumentConversionService.RequestSinglePage(conversionContext.contextId,
                                    currentPage,
                                    viewingSessionProperties,
                                    options.TargetExtension,
                                    options.IntermediateExtension,
                                    options.StopTime);

                                // Only after a successful conversion is the page copied into group
                                // state and then published to observers with its page number, in
                                // that order.
                                viewingWorkflowManager.CopyIntermediateFileToGroupState(viewingSession, originalConvertedPageFile,
                                    currentPageNumber, viewingSessionProperties, options.TargetExtension);

                                this.Update(new OfficeConversionData { PageNumber = currentPageNumber, FileName = originalConvertedPageFile });
                            }
                            catch (PasswordProtectedDocumentException)
                            {
                                // Records the password error on the session, logging any failure
                                // to do so, then rethrows so the outer catch ends the whole run.
                                try
                                {
                                    const string endUserMessage = "Document requires a password";
                                    const HttpStatusCodeExtension httpStatusCode = HttpStatusCodeExtension.RequiresPassword;
                                    int drarivanErrorNumber = EndUserException.DocumentRequiresAPassword;
                                    DocumentAbortedNotificationParameters terminateMessage = new DocumentAbortedNotificationParameters
                                    {
                                        endUserMessage = endUserMessage,
                                        httpStatus = (int)httpStatusCode,
                                        drarivanErrorNumber = drarivanErrorNumber
                                    };

                                    this.viewingSessionPropertiesRepository.ErrorViewingSession(viewingSession.Id, terminateMessage);

                                    viewingSession.ReportError("DocumentRequiresAPassword", 100);
                                }
                                catch (Exception sendPasswordProtectedMessageError)
                                {
                                    logger.Error(sendPasswordProtectedMessageError, "An exception handler failed.");
                                }
                                throw;
                            }
                            catch (TooManyPagesInSourceDocumentException)
                            {
                                // Same pattern as for passwords, with the page-limit error code;
                                // the rethrow stops every remaining page.
                                try
                                {
                                    const HttpStatusCodeExtension httpStatusCode = HttpStatusCodeExtension.TooManyPagesInSourceDocument;
                                    DocumentAbortedNotificationParameters terminateMessage = new DocumentAbortedNotificationParameters
                                    {
                                        errorCode = TooManyPagesInSourceDocumentException.ErrorCode,
                                        httpStatus = (int)httpStatusCode
                                    };

                                    this.viewingSessionPropertiesRepository.ErrorViewingSession(viewingSession.Id, terminateMessage);

                                    viewingSession.ReportError(TooManyPagesInSourceDocumentException.ErrorCode, 100);
                                }
                                catch (Exception sendFailedMessageError)
                                {
                                    logger.Error(sendFailedMessageError, "An exception handler failed.");
                                }
                                throw;
                            }
                            catch (Exception ex)
                            {
                                // Cleared first, so the page does not stay marked as requested
                                // while the failure is handled.
                                viewingSession.UnsetPageRequested(currentPage.ZeroBasedPageNumber);

                                // Waits in 50 ms steps until a count arrives, the count source
                                // completes, or the stop time passes. For example, LastPage 99 on
                                // a 12-page document makes page 12 fail; once the count of 12
                                // arrives, the check below ends the loop without logging an error.
                                while (!IsTimedOut(options.StopTime) && !receivedPageCount && !pageCountTaskComplete)
                                {
                                    // 6.6.09 - Wait to see if the page pountTask says this page exists
                                    System.Threading.Thread.Sleep(50);
                                }

                                if (receivedPageCount && currentPageNumber >= pageCount)
                                {
                                    // 6.6.09 - We are done here
                                    break;
                                }

                                // Reached only for a page inside the known count, or when no count
                                // is known yet.
                                logger.Error(ex, string.Format("DCS failed to convert page {0} @ {1}",
                                    currentPageNumber, redirectedDocument.DocumentID));
                                PccHandler.Kernel.Get<IStatisticsRepository>().SendCounter("Counter.DcsPageConversionFailed", 1);


                                ViewingSessionPage viewingSessionPage = viewingSession.GetPage(currentPageNumber);
                                // A page that may not be retried is marked failed for the target
                                // extension. It is also marked failed for the intermediate
                                // extension when that one is set and differs, ignoring case.
                                if (!viewingSessionPage.MayBeRetried())
                                {
                                    var message = new PageFailedMessage()
                                    {
                                        httpStatus = (int)HttpStatusCodeExtension.CannotGeneratePage,
                                        drarivanErrorNumber = EndUserException.CannotGeneratePage,
                                        endUserMessage = "Unable to generate page."
                                    };
                                    viewingSessionPage.SetFailed(options.TargetExtension, message);
                                    if (!String.IsNullOrEmpty(options.IntermediateExtension)
                                        && !String.Equals(options.TargetExtension, options.IntermediateExtension, StringComparison.OrdinalIgnoreCase))
                                    {
                                        // Only need to add a failed "message" once.
                                        viewingSessionPage.SetFailed(options.IntermediateExtension, message);
                                    }
                                }
                                if (!receivedPageCount && pageCountTaskComplete)
                                {
                                    // 6.01.05 PageCount failed, no point in trying to render...
                                    break;
                                }

                                // Comes after the early-exit checks, so pages past the end and
                                // runs stopped by a failed count are not reported here.
                                TaskHelper.ReportConvertError(viewingSession, ex);

                                // A timeout from the service is rethrown as it is. Otherwise, if
                                // the stop time has passed, a new TimeoutException ends the run;
                                // any other error continues with the next page.
                                if (ex is TimeoutException)
                                {
                                    throw;
                                }
                                else if (IsTimedOut(options.StopTime))
                                {
                                    throw new TimeoutException("DCS conversion task has exceeded time limit for " + conversionContext.contextId);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Rethrown password, page-limit and timeout errors also end up here; after
                        // logging, the finally ends the transmission.
                        logger.Error(ex, "DCS conversion task failed");
                    }
                    finally
                    {
                        this.EndTransmission();
                    }

                    logger.EndTask();
                }
            });
            task.Start();
        }

        public override void OnNext(PageCountRequestData value)
        {
            // The count is stored before the flag is raised, so the loop sees receivedPageCount
            // true only after pageCount holds the reported value.
            this.pageCount = value.PageCount;
            this.receivedPageCount = true;
            // Zero is accepted as a count. The loop then stops at its next check, because every
            // non-negative page number is at or past it.
            if (pageCount == 0)
            {
                logger.Warn("DCS reported 0 pages");
            }
        }

        /// <summary>
        /// Leaves both flags unchanged, so a failing page keeps waiting until OnCompleted or the
        /// stop time.
        /// </summary>
        public override void OnError(Exception error)
        {
            // do nothing
        }

        public override void OnCompleted()
        {
            // Lets a failing page stop waiting even when no count arrived; in that case the loop
            // stops after marking the page.
            this.pageCountTaskComplete = true;
        }
    }
}
