/*
 * Waits for a change count from a DocumentChangeCountData source, then downloads that many
 * document changes in batches and writes each batch to the changes repository. OnNext stores the
 * count, and OnCompleted raises the flag that the background task in Start polls every 50 ms; if
 * the stop time passes first, the task times out. Batches are requested with a running offset, and
 * the repository is told the extraction is complete in finally, whether or not it succeeded.
 * Password and page-limit errors put the session into an error state; any other failure also
 * writes an internal-error record for the document.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CommonCode;
using NLog;
using Ninject;
using ServiceHost.HttpHandlers.MiveNia;
using MiveNia;

namespace Service.Domain.ConversionTasks
{
    class DocumentChangesExtractionTask : IObserverTask<DocumentChangeCountData>
    {
        private static NLog.Logger logger = LogManager.GetCurrentClassLogger();

        private readonly IServiceLocator serviceLocator;
        private readonly IDocumentChangesRepository documentChangesRepository;
        private readonly IViewingSessionPropertiesRepository viewingSessionPropertiesRepository;
        /// <summary>
        /// The most changes requested in one call; the last batch may be smaller.
        /// </summary>
        private readonly int changeCountToProcessAtSingleRequest = 10;
        /// <summary>
        /// Set only by OnCompleted and never reset here. Until it is set, Start's task keeps
        /// waiting.
        /// </summary>
        private bool isChangeCountAvailable;
        /// <summary>
        /// Stays 0 if OnCompleted arrives without an earlier OnNext, in which case no changes are
        /// requested.
        /// </summary>
        private int changeCount;

        /// <summary>
        /// True once the current time, in milliseconds from the same fixed epoch as stopTime, is
        /// past stopTime.
        /// </summary>
        private bool IsTimedOut(long stopTime)
        {
            return stopTime < (long)(DateTime.UtcNow - new DateTime(2013, 1, 1)).TotalMilliseconds;
        }

        /// <summary>
        /// The milliseconds remaining before stopTime; negative once it has passed.
        /// </summary>
        private int TimeoutFromStopTime(long stopTime)
        {
            return (int)(stopTime - (long)(DateTime.UtcNow - new DateTime(2013, 1, 1)).TotalMilliseconds);
        }

        public void OnNext(DocumentChangeCountData value)
        {
            this.changeCount = value.ChangeCount;
        }

        /// <summary>
        /// An error from the source neither sets a count nor releases the wait, so unless
        /// OnCompleted follows, Start's task waits until the stop time and then times out.
        /// </summary>
        public void OnError(Exception error)
        {
        }

        public void OnCompleted()
        {
            this.isChangeCountAvailable = true;
        }

        public DocumentChangesExtractionTask(IServiceLocator serviceLocator,
            IDocumentChangesRepository documentChangesRepository,
            IViewingSessionPropertiesRepository viewingSessionPropertiesRepository)
        {
            this.serviceLocator = serviceLocator;
            this.documentChangesRepository = documentChangesRepository;
            this.viewingSessionPropertiesRepository = viewingSessionPropertiesRepository;
        }

        public void Start(ViewingSession viewingSession, string sessionDistinguisher, string conversionGroupName, ConversionOptions options)
        {
            Document redirectedDocument = viewingSession.GetDocument();
            ViewingSessionProperties viewingSessionProperties = viewingSession.GetCreationProperties();

            string parentGid = NlogExtensions.GetGid();
            long parentTaskId = NlogExtensions.GetTaskId();
            Task task = new Task(() =>
            {
                ApiV1.InitializeGlobalTimers();

                try
                {
                    using (IStatisticsTimer timer = PccHandler.Kernel.Get<IStatisticsTimer>())
                    {
                        timer.Begin("Time|InternalWorkflow|ChangesExtraction");
                        LogLevel gidLog = LogLevel.Info;
                        const string gidDescription = "Monitoring for document changes retrieval from ";
                        logger.BeginTask(gidLog, gidDescription, parentTaskId, 0, null, parentGid, null, null, 0);

                        timer.AssociateWithViewingSession(viewingSession);

                        // Polls every 50 ms. The TimeoutException thrown here is caught by the
                        // general handler below, which records an internal error; completion is
                        // still written.
                        while (!this.isChangeCountAvailable)
                        {
                            if (this.IsTimedOut(options.StopTime))
                            {
                                throw new TimeoutException("DocumentRevisonDataTask, change count is not available");
                            }

                            Thread.Sleep(50);
                        }

                        IPccDocumentConversionService conversionService = serviceLocator.PccDocumentConversionService;
                        DocumentConversionContext conversionContext = viewingSession.GetDocumentConversionContext(TimeoutFromStopTime(options.StopTime));

                        // Serves both as the loop counter and as the start offset passed to the
                        // service and the repository.
                        int retrievedChanges = 0;
                        while (retrievedChanges < this.changeCount)
                        {
                            // For example, a count of 23 gives requests for 10 changes at offset
                            // 0, 10 at offset 10 and 3 at offset 20.
                            int changesToProcess = Math.Min(this.changeCountToProcessAtSingleRequest, this.changeCount - retrievedChanges);
                            string[] changes
                                = conversionService.RequestChanges(conversionContext.contextId,
                                    redirectedDocument,
                                    viewingSessionProperties,
                                    retrievedChanges,
                                    changesToProcess,
                                    options.StopTime);
                            // Each batch is written at the offset it was requested from, before
                            // the offset advances.
                            documentChangesRepository.WriteChanges(redirectedDocument.DocumentID, changes, retrievedChanges);

                            // Advances by the number of changes actually returned, not by the
                            // number requested.
                            retrievedChanges += changes.Length;
                        }
                    }
                }
                catch (PasswordProtectedDocumentException)
                {
                    try
                    {
                        const string endUserMessage = "Document requires a password";
                        const HttpStatusCodeExtension httpStatusCode = HttpStatusCodeExtension.RequiresPassword;
                        int drarivanErrorNumber = EndUserException.DocumentRequiresAPassword;
                        var terminateMessage = new DocumentAbortedNotificationParameters
                        {
                            endUserMessage = endUserMessage,
                            httpStatus = (int)httpStatusCode,
                            drarivanErrorNumber = drarivanErrorNumber
                        };
                        // Puts the session into an error state with the RequiresPassword status
                        // and end-user message, then reports the error on the session.
                        this.viewingSessionPropertiesRepository.ErrorViewingSession(viewingSession.Id, terminateMessage);

                        viewingSession.ReportError("DocumentRequiresAPassword", 100);
                    }
                    catch (Exception sendPasswordProtectedMessageError)
                    {
                        logger.Error(sendPasswordProtectedMessageError, "An exception handler failed.");
                    }
                }
                catch (TooManyPagesInSourceDocumentException)
                {
                    try
                    {
                        const HttpStatusCodeExtension httpStatusCode = HttpStatusCodeExtension.TooManyPagesInSourceDocument;
                        var terminateMessage = new DocumentAbortedNotificationParameters
                        {
                            errorCode = TooManyPagesInSourceDocumentException.ErrorCode,
                            httpStatus = (int)httpStatusCode
                        };
                        // For too many pages, the message carries the exception's error code and
                        // status instead of end-user text.
                        this.viewingSessionPropertiesRepository.ErrorViewingSession(viewingSession.Id, terminateMessage);

                        viewingSession.ReportError(TooManyPagesInSourceDocumentException.ErrorCode, 100);
                    }
                    catch (Exception sendFailedMessageError)
                    {
                        logger.Error(sendFailedMessageError, "An exception handler failed.");
                    }
                }
                catch (Exception ex)
                {
                    // 5.10.03 log changes processing error to report count of changes that are not extracted
                    this.documentChangesRepository.WriteEndUserError(redirectedDocument.DocumentID, (int)HttpStatusCodeExtension.CriticalError, "InternalError");
                    logger.Error(ex, "Changes extraction failed for document " + redirectedDocument.DocumentID);
                }
                finally
                {
                    // Runs on success and after every handled failure, so the repository gets a
                    // completion for the document on every path.
                    documentChangesRepository.WriteCompletion(redirectedDocument.DocumentID);
                }

                // Sits outside the try, so the log task ends after the using block has already
                // disposed the timer.
                logger.EndTask();
            });
            task.Start();
        }
    }
}
