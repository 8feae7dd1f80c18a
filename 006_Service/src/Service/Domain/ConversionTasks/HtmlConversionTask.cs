/*
 * Runs a whole-document conversion on a background task. The task makes the source document
 * available, asks the HTML conversion service for one intermediate file, copies that file into
 * group state and publishes its path to observers as a PdfConversionData report. Start returns as
 * soon as the task is started. A report is published only when both the request and the copy
 * succeed. Failures in those two steps are logged and reported against the viewing session, while
 * earlier failures are only logged.
 */
using System;
using System.Threading.Tasks;
using NLog;
using MiveNia;
using ServiceHost.HttpHandlers.MiveNia;
using CommonCode;
using Ninject;
using Newtonsoft.Json;

namespace Service.Domain.ConversionTasks
{
	/// <summary>
	/// Performs whole-document conversion via the Drarivan HTML Conversion Service.
	/// </summary>
	/// <remarks>
	/// When done reports completion of the task via the PdfConversionData object.  No additional error reporting mechanism is available for this task.
	/// </remarks>

	class HtmlConversionTask : TaskProvider<PdfConversionData>, ITask
	{
		readonly IViewingWorkflowManager viewingWorkflowManager;
		readonly MiveNia.IServiceLocator serviceLocator;
		readonly IDocumentFileRepository documentFileRepository;
		readonly MiveNia.IApplicationConfig applicationConfig;
		static bool IsTimedOut( long stopTime )
		{
			return ( stopTime < ( ( long ) ( DateTime.UtcNow - new DateTime( 2013, 1, 1 ) ).TotalMilliseconds ) );
		}
		public HtmlConversionTask( IViewingWorkflowManager viewingWorkflowManager, MiveNia.IServiceLocator serviceLocator, IDocumentFileRepository documentFileRepository, MiveNia.IApplicationConfig applicationConfig )
		{
			this.viewingWorkflowManager = viewingWorkflowManager;
			this.serviceLocator = serviceLocator;
			this.documentFileRepository = documentFileRepository;
			this.applicationConfig = applicationConfig;
		}

        public void Start( ViewingSession viewingSession_, string sessionDistinguisher, string conversionGroupName, ConversionOptions options )
		{
			var document = viewingSession_.GetDocument();
            var viewingSessionProperties = viewingSession_.GetCreationProperties();

			// Logging context is read on the calling thread and handed to BeginTask inside the
			// task, so the background log entries are tied to the caller's task.
			string parentGid = NlogExtensions.GetGid();
			long parentTaskId = NlogExtensions.GetTaskId();
			var conversionTask = new Task( () =>
			{
				ApiV1.InitializeGlobalTimers();
				PdfConversionData report = new PdfConversionData();
				using ( IStatisticsTimer sc = PccHandler.Kernel.Get<IStatisticsTimer>() ) {
					sc.Begin( "Time|InternalWorkflow|HtmlConversionServerTask" );
					try {
						NlogExtensions.BeginTask( logger, LogLevel.Info, "Background HTMLCS conversion", parentTaskId, 0, null, parentGid );
						sc.AssociateWithViewingSession( viewingSession_ );

						// The returned local file name is what the conversion service is asked to
						// convert.
						string sourceDocumentFileName = this.documentFileRepository.MakeSourceDocumentAvailable( document, options.StopTime );
						string intermediateFileName = String.Empty;
						try
						{
							intermediateFileName = this.serviceLocator.PccHtmlConversionService.RequestWholeDocument( sourceDocumentFileName, document, viewingSessionProperties, options.TargetExtension, options.IntermediateExtension, options.StopTime);
							// The copy happens before Update, so if the copy throws, no path is
							// published.
							viewingWorkflowManager.CopyIntermediateFileToGroupState( viewingSession_, intermediateFileName, null, viewingSessionProperties, options.TargetExtension );	
							report.intermediatePdfPath = intermediateFileName;
							this.Update(report);

						}
						catch (Exception ex)
						{
							logger.Error( ex, String.Format( "HTMLCS failed to convert document @ {0}", document.DocumentID ) );
							// Only conversion and copy failures reach the session; the outer catch
							// below logs without reporting.
							TaskHelper.ReportDocumentConvertError( viewingSession_, ex );
						}
					} catch (Exception ex) {
						logger.Error( ex, "HTMLCS conversion task failed" );
					} finally {
						// Ending the transmission in finally tells observers the task is over
						// whether or not a report was sent.
						this.EndTransmission();
						NlogExtensions.EndTask( logger );
					}
				}
			} );

			conversionTask.Start();
		}

		static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
	}
}
