/*
 * Reads a document's page count on a background task and publishes it to observers as a
 * PageCountRequestData report. Unlike the intermediate variant, it waits for no upstream report.
 * It makes the source document available itself, then asks the viewing workflow manager for the
 * page attributes as JSON and takes the count from them. Failures are reported against the viewing
 * session and logged. EndTransmission in the finally block ends the stream whether or not a count
 * was sent.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using NLog;
using MiveNia;
using ServiceHost.HttpHandlers.MiveNia;
using CommonCode;
using Ninject;

namespace Service.Domain.ConversionTasks
{
	/// <summary>
	/// Requests a document's page count via the the Drarivan conversion service.
	/// </summary>
	/// <remarks>
	/// When done reports completion of the task via the PageCountRequestData object.  No additional error reporting mechanism is available for this task.
	/// </remarks>
	class PageCountRequestTask : AbstractObservableTask<PageCountRequestData>
	{
		readonly IViewingWorkflowManager viewingWorkflowManager;
		readonly MiveNia.IServiceLocator serviceLocator;
		readonly IDocumentFileRepository documentFileRepository;
		readonly MiveNia.IApplicationConfig applicationConfig;

        public PageCountRequestTask(IViewingWorkflowManager viewingWorkflowManager, MiveNia.IServiceLocator serviceLocator, IDocumentFileRepository documentFileRepository, MiveNia.IApplicationConfig applicationConfig)
		{
			this.viewingWorkflowManager = viewingWorkflowManager;
			this.serviceLocator = serviceLocator;
			this.documentFileRepository = documentFileRepository;
			this.applicationConfig = applicationConfig;
		}
		static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public override void Start(ViewingSession viewingSession_, string sessionDistinguisher, string conversionGroupName, ConversionOptions options)
		{
			MiveNia.Document document = viewingSession_.GetDocument();
            var viewingSessionProperties = viewingSession_.GetCreationProperties();

			string parentGid = NlogExtensions.GetGid();
			long parentTaskId = NlogExtensions.GetTaskId();
			var conversionTask = new Task( () =>
			{
				ApiV1.InitializeGlobalTimers();
				PageCountRequestData report = new PageCountRequestData();
				using ( IStatisticsTimer sc = PccHandler.Kernel.Get<IStatisticsTimer>() ) {
					sc.Begin( "Time|InternalWorkflow|PageCountRequestTask" );
					try {
						NlogExtensions.BeginTask( logger, LogLevel.Info, "PageCount Request Task", parentTaskId, 0, null, parentGid );
						sc.AssociateWithViewingSession( viewingSession_ );
						// Runs before the page count lookup so the source document is in place;
						// the returned file name is not needed here.
						this.documentFileRepository.MakeSourceDocumentAvailable(document, options.StopTime );
						// The attributes arrive as a JSON string deserialized into
						// DocumentFileAttributes, of which only PageCount is used.
						DocumentFileAttributes a = JsonConvert.DeserializeObject<DocumentFileAttributes>(viewingWorkflowManager.GetDocumentAttributes_PageCount(viewingSession_, 100, options.StopTime));
						report.PageCount = a.PageCount;
						this.Update( report );
					} catch (Exception ex) {
						// A failure in either step is reported before logging, and no count is
						// published.
						TaskHelper.ReportConvertError( viewingSession_, ex );
						logger.Error( ex, "PageCount request task failed" );
					} finally {
						this.EndTransmission();
					}
				}
				// Runs after the using block, so the statistics timer is already disposed.
				NlogExtensions.EndTask( logger );
			} );

			conversionTask.Start();
		}
	}
}
