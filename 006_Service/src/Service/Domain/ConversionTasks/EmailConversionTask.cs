/*
 * Converts a whole email document with one request to the email conversion service, in a
 * background task. It copies the result into group state and publishes the file's path to
 * observers as PdfConversionData. A failure of the conversion or the copy is caught by the inner
 * handler; a failure while logging starts or while the source is made available is caught by the
 * outer one. Both report a document-level conversion error on the session. Observers get at most
 * one update, and the transmission is ended in finally on every path.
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
    internal class EmailConversionTask : TaskProvider<PdfConversionData>, ITask
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private readonly IViewingWorkflowManager viewingWorkflowManager;
        private readonly IServiceLocator serviceLocator;
        private readonly IDocumentFileRepository documentFileRepository;
        private readonly IApplicationConfig applicationConfig;

        public EmailConversionTask(IViewingWorkflowManager viewingWorkflowManager,
            IServiceLocator serviceLocator,
            IDocumentFileRepository documentFileRepository,
            IApplicationConfig applicationConfig)
        {
            this.viewingWorkflowManager = viewingWorkflowManager;
            this.serviceLocator = serviceLocator;
            this.documentFileRepository = documentFileRepository;
            this.applicationConfig = applicationConfig;
        }

        /// <summary>
        /// True once the current time, in milliseconds from the fixed epoch used by stopTime, is
        /// past stopTime.
        /// </summary>
        private static bool IsTimedOut(long stopTime)
        {
            return stopTime < (long)(DateTime.UtcNow - new DateTime(2013, 1, 1)).TotalMilliseconds;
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

                // Created before the try, but published only after the conversion and the copy
                // both succeed.
                PdfConversionData conversionData = new PdfConversionData();

                using (IStatisticsTimer timer = PccHandler.Kernel.Get<IStatisticsTimer>())
                {
                    timer.Begin("Time|InternalWorkflow|EmailConversionServerTask");
                    try
                    {
                        LogLevel gidLog = LogLevel.Info;
                        const string gidDescription = "Background ECS conversion";
                        logger.BeginTask(gidLog, gidDescription, parentTaskId, 0, null, parentGid, null, null, 0);

                        timer.AssociateWithViewingSession(viewingSession);

                        // Local path of the source document, which the whole-document request
                        // below needs.
                        string originalDocument = this.documentFileRepository.MakeSourceDocumentAvailable(redirectedDocument, options.StopTime);
                        string intermediateFile = string.Empty;
                        try
                        {
                            // Besides the stop time and both extensions, the group state
                            // repository is passed to the service.
                            intermediateFile = this.serviceLocator.PccEmailConversionService.RequestWholeDocument(
                                originalDocument,
                                redirectedDocument,
                                viewingSessionProperties,
                                options.TargetExtension,
                                options.IntermediateExtension,
                                options.StopTime,
                                serviceLocator.GroupStateRepository);

                            // Called with a null page number, since this task produces one file
                            // for the whole document rather than one per page.
                            viewingWorkflowManager.CopyIntermediateFileToGroupState(viewingSession, intermediateFile, null, viewingSessionProperties, options.TargetExtension);

                            conversionData.intermediatePdfPath = intermediateFile;
                            this.Update(conversionData);
                        }
                        catch (Exception ex)
                        {
                            logger.Error(ex, String.Format("ECS failed to convert document @ {0}", redirectedDocument.DocumentID));
                            // Handled here, so conversion failures are logged with the document id
                            // and never reach the outer catch.
                            TaskHelper.ReportDocumentConvertError(viewingSession, ex);
                        }

                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, "ECS conversion task failed");
                        TaskHelper.ReportDocumentConvertError(viewingSession, ex);
                    }
                    finally
                    {
                        this.EndTransmission();
                    }
                }

                // Outside the using block, so the log task ends after the timer is disposed.
                logger.EndTask();
            });
            task.Start();
        }
    }
}
