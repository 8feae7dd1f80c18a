/*
 * Asks the document conversion service for the number of changes in a session's document and
 * publishes that number once to observers, from a background task. Start returns immediately. The
 * task gets a conversion context limited to the time left, requests the count, and calls Update
 * with a DocumentChangeCountData. A password-protected document, or one with too many pages, puts
 * the viewing session into an error state with a matching message; other failures are only logged.
 * The transmission is ended in finally on every path, so a waiting observer such as
 * DocumentChangesExtractionTask is released even when no count was published.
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
    class DocumentChangeCountTask : AbstractObservableTask<DocumentChangeCountData>
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();
        private readonly IServiceLocator serviceLocator;
        private readonly IViewingSessionPropertiesRepository viewingSessionPropertiesRepository;

        /// <summary>
        /// Gives the milliseconds left until stopTime, with both values counted from the same fixed
        /// epoch. A stopTime 3000 ms ahead of now gives 3000; one already past gives a negative
        /// value.
        /// </summary>
        private int TimeoutFromStopTime(long stopTime)
        {
            return (int)(stopTime - (long)(DateTime.UtcNow - new DateTime(2013, 1, 1)).TotalMilliseconds);
        }

        public DocumentChangeCountTask(IServiceLocator serviceLocator, IViewingSessionPropertiesRepository viewingSessionPropertiesRepository)
        {
            this.serviceLocator = serviceLocator;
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
                    timer.Begin("Time|InternalWorkflow|ChangeCountRequestTask");
                    try
                    {
                        LogLevel gidLog = LogLevel.Info;
                        const string gidDescription = "ChangeCount Request Task";
                        logger.BeginTask(gidLog, gidDescription, parentTaskId, 0, null, parentGid, null, null, 0);

                        timer.AssociateWithViewingSession(viewingSession);

                        // The wait for the context is limited to the time left before the stop
                        // time.
                        DocumentConversionContext conversionContext
                            = viewingSession.GetDocumentConversionContext(TimeoutFromStopTime(options.StopTime));

                        int changeCount = serviceLocator.PccDocumentConversionService.RequestChangeCount(conversionContext.contextId,
                            redirectedDocument, viewingSessionProperties, options.StopTime);
                        // Published only after the request succeeds. On any exception no count is
                        // sent, so DocumentChangesExtractionTask keeps its initial count of 0.
                        this.Update(new DocumentChangeCountData { ChangeCount = changeCount });
                    }
                    catch (PasswordProtectedDocumentException)
                    {
                        // The inner try stops a failure while recording the error from leaving the
                        // task; such a failure is logged instead.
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
                            // Puts the session into an error state with the RequiresPassword
                            // status and the password end-user message, then reports the error on
                            // the session itself.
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
                            // This message carries the exception's error code and HTTP status, but
                            // no end-user text or error number.
                            var terminateMessage = new DocumentAbortedNotificationParameters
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
                    }
                    catch (Exception ex)
                    {
                        // Any other failure is logged with the document id, and the session's
                        // state is left unchanged.
                        logger.Error(ex, "Changes count task failed for document " + redirectedDocument.DocumentID);
                    }
                    finally
                    {
                        this.EndTransmission();
                    }

                    // Runs after the finally and still inside the using block, so the log task
                    // closes before the timer is disposed.
                    logger.EndTask();
                }
            });
            task.Start();
        }
    }
}
