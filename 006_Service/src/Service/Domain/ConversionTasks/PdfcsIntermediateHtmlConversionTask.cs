/*
 * Converts a page range of an HTML-derived intermediate document one page at a time on a single
 * background task. It first waits for an upstream PageCountRequestData source to supply the page
 * count. OnNext stores the count and sets a flag, OnCompleted sets another, and the task polls
 * both every 50 ms until one is set or the stop time passes. Pages are converted only if a count
 * arrived. Each result is published as IntermediatePageConversionData, and a failing page is
 * reported without stopping the loop. EndTransmission runs after the statistics timer is disposed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using MiveNia;
using ServiceHost.HttpHandlers.MiveNia;
using CommonCode;
using Ninject;

namespace Service.Domain.ConversionTasks
{
	/// <summary>
	/// Performs page-by-page document conversion using the Drarivan PDF Conversion Service (via the PdfConversionService class).
	/// </summary>
	/// <remarks>
	/// When done, reports page completion to the ViewingSessionPage objects in the ViewingSession object.  Errors are similarly reported to the ViewingSessionPage.  For document-level errors, an error is raised
	/// on behalf of the first failing page.
	/// </remarks>
    class PdfcsIntermediateHtmlConversionTask : TaskProvider<IntermediatePageConversionData>, IObserver<PageCountRequestData>, ITask
	{
        readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
		/// <summary>
		/// Starts at int.MaxValue but is only read after OnNext has replaced it, since the loop
		/// waits for pageCountReceived.
		/// </summary>
		int pageCount = int.MaxValue;
		readonly IViewingWorkflowManager viewingWorkflowManager;
		readonly MiveNia.IServiceLocator serviceLocator;
		readonly IDocumentFileRepository documentFileRepository;
		readonly MiveNia.IApplicationConfig applicationConfig;
		/// <summary>
		/// Both flags are set by the observer callbacks and read by the polling loop on the task's
		/// thread.
		/// </summary>
		bool pageCountReceived = false;
		bool intermediatePageCountTaskComplete = false;

		/// <summary>
		/// stopTime counts milliseconds from the fixed UTC epoch built here; the result is true
		/// once now has passed it.
		/// </summary>
		static bool IsTimedOut( long stopTime )
		{
			return ( stopTime < ( ( long ) ( DateTime.UtcNow - new DateTime( 2013, 1, 1 ) ).TotalMilliseconds ) );
		}
        public PdfcsIntermediateHtmlConversionTask(IViewingWorkflowManager viewingWorkflowManager, MiveNia.IServiceLocator serviceLocator, IDocumentFileRepository documentFileRepository, MiveNia.IApplicationConfig applicationConfig)
		{
            this.viewingWorkflowManager = viewingWorkflowManager;
			this.serviceLocator = serviceLocator;
			this.documentFileRepository = documentFileRepository;
			this.applicationConfig = applicationConfig;
		}

        public void Start(ViewingSession viewingSession_, string sessionDistinguisher, string conversionGroupName, ConversionOptions options)
		{
			var document = viewingSession_.GetDocument();
            var viewingSessionProperties = viewingSession_.GetCreationProperties();

			string parentGid = NlogExtensions.GetGid();
			long parentTaskId = NlogExtensions.GetTaskId();
			var conversionTask = new Task( () =>
			{
				ApiV1.InitializeGlobalTimers();
				using ( IStatisticsTimer sc = PccHandler.Kernel.Get<IStatisticsTimer>() ) {
					sc.Begin( "Time|InternalWorkflow|PdfConversion" );
					try {
						string description = String.Format( "Background PDF Conversion Service conversion{0}", options.OnlyInitialPages ? " (start of document)" : "" );
						NlogExtensions.BeginTask( logger, LogLevel.Info, description, parentTaskId, 0, null, parentGid );
						sc.AssociateWithViewingSession( viewingSession_ );

						// The file name comes from the HTML conversion service, for this document,
						// its creation properties and the source and intermediate extensions;
						// every page request below reads from it.
						string sourceDocumentFileName = this.serviceLocator.PccHtmlConversionService.GetIntermediateDocumentFileName(document, viewingSessionProperties, options.SourceExtension, options.IntermediateExtension);

						// Ends on the first of upstream completion, the deadline or a received
						// count.
						while (!this.intermediatePageCountTaskComplete &&
						        !IsTimedOut(options.StopTime) &&
						        !this.pageCountReceived)
						{
							Thread.Sleep(50);
						}

						// Without a count, as after a timeout or an upstream that ended without
						// one, no page is touched.
						if (this.pageCountReceived == true)
						{
							for (int currentPageNumber = options.FirstPage; currentPageNumber <= options.LastPage; currentPageNumber++)
							{

								MiveNia.Page page = new MiveNia.Page(document, currentPageNumber);
								// Handles pages past the document's end. With a count of 3 and a
								// range of 0 to 5, pages 3 to 5 are marked failed with status 580.
								// A page that may still be retried ends the loop there instead,
								// leaving the rest unmarked.
								if (currentPageNumber >= this.pageCount)
								{
									var toRemove = viewingSession_.GetPage(currentPageNumber);
									if (toRemove.MayBeRetried())
									{
										break;
									}
									var report = new PageFailedMessage()
									{
										httpStatus = 580,
										drarivanErrorNumber = EndUserException.CannotGeneratePage,
										endUserMessage = "Unable to generate page."
									};
									toRemove.SetFailed(options.TargetExtension, report);
									continue;
								}


								string fileName = string.Empty;
								try
								{
									// The callback returns the received count, since the loop only
									// runs after OnNext.
									fileName = this.serviceLocator.PccPdfConversionService.RequestSinglePage(sourceDocumentFileName, page, viewingSession_, options.TargetExtension, false, options.StopTime, () => { return this.pageCount; });
									if (options.MustCopyToGroupState)
									{
										viewingWorkflowManager.CopyIntermediateFileToGroupState(viewingSession_, fileName, currentPageNumber, viewingSessionProperties, options.TargetExtension);
									}

									// Published only after any group state copy succeeds.
									Update(new IntermediatePageConversionData(sourceFileName: fileName, pageNumber: currentPageNumber));

								}
								catch (Exception ex)
								{
									logger.Error(ex, string.Format("PDFCS failed to convert page {0} @ {1}", currentPageNumber, document.DocumentID));
									var page_ = viewingSession_.GetPage(currentPageNumber);
									// Retriable pages are left unmarked; others are marked failed
									// with status 580.
									if (!page_.MayBeRetried())
									{
										var report = new PageFailedMessage()
										{
											httpStatus = 580,
											drarivanErrorNumber = EndUserException.CannotGeneratePage,
											endUserMessage = "Unable to generate page."
										};
										page_.SetFailed(options.TargetExtension, report);
									}
									// The error is reported and the loop goes on with the next
									// page.
									TaskHelper.ReportConvertError(viewingSession_, ex);
								}

							}
						}
					} catch (Exception ex) {
						// Only failures outside the per-page try reach here, such as the file name
						// lookup; they are logged but not reported to the session.
						logger.Error( ex, "PDF Conversion Service convert task failed" );
					}
				}
				// Outside the using block, so the stream ends after the timer is disposed, and it
				// ends even when the conversion failed.
				this.EndTransmission();
				NlogExtensions.EndTask( logger );
			} );

			conversionTask.Start();
		}

        public void OnNext(PageCountRequestData value)
        {

            this.pageCount = value.PageCount;
            this.pageCountReceived = true;
            // A zero count still counts as received; every page in the range is then past the end
            // and handled by the check in Start.
            if (value.PageCount == 0)
            {
                logger.Warn("PDFCS reported 0 pages");
            }
        }

		/// <summary>
		/// Upstream errors are not acted on; the wait then ends only through OnCompleted or the
		/// deadline.
		/// </summary>
		public void OnError(Exception error)
		{
		}
		public void OnCompleted()
		{
			this.intermediatePageCountTaskComplete = true;
		}
	}
}
