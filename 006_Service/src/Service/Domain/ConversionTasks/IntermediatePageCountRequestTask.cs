/*
 * Waits on a background task for the intermediate PDF path from an upstream PdfConversionData
 * source, then reads the document's page count through the viewing workflow manager and publishes
 * it as a PageCountRequestData report. OnNext stores the path and OnCompleted sets a flag. The
 * polling loop in Start reads both, and it also stops once the stop time passes. A count is
 * published only when the intermediate file is available, and EndTransmission in the finally block
 * ends the stream either way.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using NLog;
using MiveNia;
using ServiceHost.HttpHandlers.MiveNia;
using Service.Infrastructure;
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
	class IntermediatePageCountRequestTask : TaskProvider<PageCountRequestData>, IObserver<PdfConversionData>, ITask
	{
		readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
		/// <summary>
		/// Written by OnNext and read by the polling loop on the task's thread; it stays empty
		/// until a report arrives.
		/// </summary>
		string intermediatePdfPath = string.Empty;
		readonly IViewingWorkflowManager viewingWorkflowManager;
		readonly IPccBaseConversionService service;
		readonly IDocumentFileRepository documentFileRepository;
		readonly MiveNia.IApplicationConfig applicationConfig;
		/// <summary>
		/// Set by OnCompleted so the polling loop can stop once the upstream source has finished,
		/// even without a report.
		/// </summary>
		bool conversionTaskComplete = false;

		/// <summary>
		/// stopTime counts milliseconds from the fixed UTC epoch built here; the check is true once
		/// the current time has passed it.
		/// </summary>
		bool IsTimedOut( long stopTime )
		{
			return ( stopTime < ( ( long ) ( DateTime.UtcNow - new DateTime( 2013, 1, 1 ) ).TotalMilliseconds ) );
		}
        public IntermediatePageCountRequestTask(IViewingWorkflowManager viewingWorkflowManager, IPccBaseConversionService service, IDocumentFileRepository documentFileRepository, MiveNia.IApplicationConfig applicationConfig)
		{
			this.viewingWorkflowManager = viewingWorkflowManager;
			this.service = service;
			this.documentFileRepository = documentFileRepository;
			this.applicationConfig = applicationConfig;
		}

        public void Start(ViewingSession viewingSession_, string sessionDistinguisher, string conversionGroupName, ConversionOptions options)
		{
			var document = viewingSession_.GetDocument();
            var viewingSessionProperties = viewingSession_.GetCreationProperties();

			string parentGid = NlogExtensions.GetGid();
			long parentTaskId = NlogExtensions.GetTaskId();
			var task = new Task( () =>
			{
				PageCountRequestData report = new PageCountRequestData();
				ApiV1.InitializeGlobalTimers();
				using ( IStatisticsTimer sc = PccHandler.Kernel.Get<IStatisticsTimer>() ) {
					sc.Begin( "Time|InternalWorkflow|IntermediatePageCountRequestTask" );
					try {
						NlogExtensions.BeginTask( logger, LogLevel.Info, "Intermediate PageCount Request Task", parentTaskId, 0, null, parentGid );
						sc.AssociateWithViewingSession( viewingSession_ );

						// Checked every 50 ms, the loop ends on whichever comes first: upstream
						// completion, the deadline or a non-empty path. An upstream that completes
						// without a report ends the wait with the path still empty.
						while (!this.conversionTaskComplete && !this.IsTimedOut(options.StopTime) && string.IsNullOrEmpty(this.intermediatePdfPath) ) {
							Thread.Sleep(50);
						}

						// Ending the wait without a usable file, as after a timeout, skips the
						// lookup, and no count is published.
						if (FileUtility.FileIsAvailable(this.intermediatePdfPath)) 
						{

							// The attributes arrive as a JSON string and only PageCount is taken
							// from them.
							DocumentFileAttributes a = JsonConvert.DeserializeObject<DocumentFileAttributes>(viewingWorkflowManager.GetDocumentAttributes_PageCount(viewingSession_, 100, options.StopTime));
							report.PageCount = a.PageCount;
							this.Update(report);
						}
					} catch (Exception ex) {
						logger.Error( ex, "Intermediate PageCount request task failed" );
						// Failures here are logged and reported against the viewing session, and
						// no count is published.
						TaskHelper.ReportConvertError( viewingSession_, ex );
					} finally {
						this.EndTransmission();
					}
				}
				// Runs outside the try, after the statistics timer has been disposed.
				NlogExtensions.EndTask( logger );
			} );

			task.Start();
		}

		public void OnNext( PdfConversionData value ) {
			this.intermediatePdfPath = value.intermediatePdfPath;
		}
		public void OnError( Exception error ) {
		}
		public void OnCompleted() {
			this.conversionTaskComplete = true;
		}
	}
}
