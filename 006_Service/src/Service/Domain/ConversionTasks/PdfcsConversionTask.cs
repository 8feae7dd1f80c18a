/*
 * Converts a range of pages one page at a time through the PDF conversion service, spreading the
 * work over several background tasks that share local state. A page count task makes the source
 * document available, sets an event and then fetches the page count. When the range starts at page
 * 0, a separate task waits on that event and converts page 0 without waiting for the count. Two
 * worker tasks wait for page 0 and the count, then take pages from a shared counter until the
 * clamped last page. A final task waits for the others, turns a password or page count failure
 * into a session error, disposes the timer and ends the stream.
 */
using System;
using System.Threading;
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
	/// Performs page-by-page document conversion using the Drarivan PDF Conversion Service (via the PdfConversionService class).
	/// </summary>
	/// <remarks>
	/// When done, reports page completion to the ViewingSessionPage objects in the ViewingSession object.  Errors are similarly reported to the ViewingSessionPage.  For document-level errors, an error is raised
	/// on behalf of the first failing page.
	/// </remarks>
	class PdfcsConversionTask : TaskProvider<IntermediatePageConversionData>, ITask
	{
        /// <summary>
        /// Number of worker tasks created in Start; each takes pages from the same counter, so at
        /// most this many pages after page 0 are requested at once.
        /// </summary>
        private const int maximumThreadsPerDocument = 2;
		static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
		readonly IViewingWorkflowManager viewingWorkflowManager;
		readonly MiveNia.IServiceLocator serviceLocator;
		readonly IDocumentFileRepository documentFileRepository;
		readonly IViewingSessionPropertiesRepository viewingSessionPropertiesRepository;
		readonly MiveNia.IApplicationConfig applicationConfig;

		public PdfcsConversionTask( IViewingWorkflowManager viewingWorkflowManager, MiveNia.IServiceLocator serviceLocator, IDocumentFileRepository documentFileRepository, MiveNia.IApplicationConfig applicationConfig, IViewingSessionPropertiesRepository viewingSessionPropertiesRepository)
		{
            this.viewingWorkflowManager = viewingWorkflowManager;
			this.serviceLocator = serviceLocator;
			this.documentFileRepository = documentFileRepository;
			this.applicationConfig = applicationConfig;
			this.viewingSessionPropertiesRepository = viewingSessionPropertiesRepository;
		}

		public void Start( ViewingSession viewingSession_, string sessionDistinguisher, string conversionGroupName, ConversionOptions options)
		{
			var document = viewingSession_.GetDocument();
            var viewingSessionProperties = viewingSession_.GetCreationProperties();

			string parentGid = NlogExtensions.GetGid();
			long parentTaskId = NlogExtensions.GetTaskId();
			// Holds the last page handed out. Starting one below FirstPage makes the first
			// Interlocked.Increment return FirstPage: with FirstPage 3 the counter starts at 2,
			// then yields 3, 4 and so on.
			int lastPageProcessed = options.FirstPage - 1;
			bool pageZeroIsNeeded = options.FirstPage == 0;

			// Starts unset; the page count task sets it once the source is available, and the page
			// 0 task waits on it.
			ManualResetEvent sourceDocumentIsAvailable = new ManualResetEvent( false );
			// Stays null if making the source available throws, in which case convertPageZero
			// skips page 0.
			string sourceDocumentFileName = null;

			// Not in a using block, since the tasks outlive Start; the completion task disposes
			// it.
			IStatisticsTimer timer = PccHandler.Kernel.Get<IStatisticsTimer>();
			timer.Begin( "Time|InternalWorkflow|PdfConversion" );
			timer.AssociateWithViewingSession( viewingSession_ );

			Task firstPageTask = null;
			Task<int> pageCountTask = null;
			Task[] pageTasks = new Task[ PdfcsConversionTask.maximumThreadsPerDocument ];

			Action makeSourceDocumentAvailable = () =>
			{
				sourceDocumentFileName = this.documentFileRepository.MakeSourceDocumentAvailable(document, options.StopTime );
			};

			Action convertPageZero = () =>
			{
				if (sourceDocumentFileName != null) {
					// The count is passed as a callback that blocks on the page count task, so the
					// page 0 request can be issued before the count is known.
					ConvertPage( 0, viewingSession_, options, () => { return pageCountTask.Result; }, sourceDocumentFileName );
				}
			};

			Func<int> getPageCount = () =>
			{
                DocumentFileAttributes a = JsonConvert.DeserializeObject<DocumentFileAttributes>(viewingWorkflowManager.GetDocumentAttributes_PageCount(viewingSession_, 100, options.StopTime));
                var count = a.PageCount;
				// A zero or negative count is logged but still returned; convertRemainingPages
				// then gets a last page of -1 or less and converts nothing.
				if ( count <= 0 ) {
					logger.Warn( "PDF Conversion Service reported 0 pages" );
				}
				return count;
			};

			Action<int> convertRemainingPages = ( pageCount ) =>
			{
				int last = options.LastPage;
				// Clamps the range to the document: with LastPage 99 and 10 pages, last becomes 9.
				if (options.LastPage >= pageCount)
				{
					last = pageCount - 1;
				}

				// Each Increment hands a page number to exactly one worker, so no page is
				// converted twice. With the counter at 4, one worker gets 5 and the other 6. A
				// worker stops when its number passes last.
				for (int i = Interlocked.Increment(ref lastPageProcessed); i <= last; i = Interlocked.Increment(ref lastPageProcessed))
				{
					ConvertPage( i, viewingSession_, options, () => { return pageCount; }, sourceDocumentFileName );
				}
			};

			pageCountTask = Task.Factory.StartNew( () =>
			{
				ApiV1.InitializeGlobalTimers();
				string taskDescription = String.Format( "Background PDF Page Count Service", new object[] { } );
				NlogExtensions.BeginTask( logger, LogLevel.Info, taskDescription, parentTaskId, 0, null, parentGid );
				try {
					makeSourceDocumentAvailable();
					// Set before the optional sleep and the count request so page 0 can start
					// right away.
					sourceDocumentIsAvailable.Set();

					// There is a theoretical race condition between this task and the PageZero task, because
					//  the getPageCount action may generate a GetDocumentAttributes request.  If both the
					//   Page 0 task *and* the attributes task are issuing PDF conversions on threads running
					//    the same document, problems may occur in the Drarivan API.  To avoid this, we wait briefly
					//     to allow the PageZero task to generate its own conversion request first.
					//      In testing, typical Page 0 conversion delays are on the order of 120 milliseconds after 
					//       the source document becomes available.
					if (pageZeroIsNeeded)
					{
						Thread.Sleep( 25 );
					}

					return getPageCount();
				} finally {
					// Set again here so the page 0 task is released even when making the source
					// available throws.
					sourceDocumentIsAvailable.Set();
					NlogExtensions.EndTask( logger );
				}
			});

			if ( pageZeroIsNeeded ) {
				// Page 0 belongs to its own task; moving the counter from -1 to 0 makes the
				// workers start at page 1.
				Interlocked.Exchange( ref lastPageProcessed, 0 );
				// Assigned before the workers are created below, so their null check sees it.
				firstPageTask = Task.Factory.StartNew( () =>
				{
					ApiV1.InitializeGlobalTimers();
					string taskDescription = String.Format( "Background PDF Conversion Service conversion(0)", new object[] { } );
					NlogExtensions.BeginTask( logger, LogLevel.Info, taskDescription, parentTaskId, 0, null, parentGid );
					try {
						sourceDocumentIsAvailable.WaitOne();
						convertPageZero();
					} finally {
						NlogExtensions.EndTask( logger );
					}
				} );
			}

			for ( int i = 0; i < pageTasks.Length; i++ ) {
				int threadIndex = i;
				pageTasks[ i ] = Task.Factory.StartNew( () =>
				{
					ApiV1.InitializeGlobalTimers();
					if (firstPageTask != null)
					{
						// Page 0 is finished first; if its task faulted, Wait throws and this
						// worker faults too.
						firstPageTask.Wait();
					}

					// Blocks until the count is known; if the count task faulted, this throws and
					// the worker faults without converting any page.
					var pageCount = pageCountTask.Result;

					// Workers are labelled A, B and so on in the log by offsetting 'A' by their
					// index.
					string taskDescription = String.Format( "Background PDF Conversion Service conversion({0})", ( char ) ( 'A' + threadIndex ) );
					NlogExtensions.BeginTask( logger, LogLevel.Info, taskDescription, parentTaskId, 0, null, parentGid );
					try {
						convertRemainingPages( pageCount );
					} finally {
						NlogExtensions.EndTask( logger );
					}
				} );
			}

			Task.Factory.StartNew( () =>
			{
				ApiV1.InitializeGlobalTimers();
				string taskDescription = String.Format( "Background PDF Conversion Service Completion", new object[] { } );
				NlogExtensions.BeginTask( logger, LogLevel.Info, taskDescription, parentTaskId, 0, null, parentGid );
				try {
					// The count task is awaited first, so a count failure is the one caught;
					// otherwise WaitAll surfaces worker failures.
					pageCountTask.Wait();
					Task.WaitAll( pageTasks );
				} catch ( Exception ex ) {
					var aggregate = ex as AggregateException;
					if ( aggregate != null ) {
						ex = aggregate.InnerExceptions[0];
					}
					logger.Error( ex, "PDF Conversion Service convert task failed" );
					try
					{
						// A password error becomes a document-level error with status 480 on both
						// the session properties and the session itself.
						if (TaskHelper.IsPdfPasswordError(ex))
						{
							var err = new DocumentAbortedNotificationParameters
							{
								endUserMessage = "Document requires a password",
								httpStatus = 480,
								drarivanErrorNumber = EndUserException.DocumentRequiresAPassword
							};

							viewingSessionPropertiesRepository.ErrorViewingSession(viewingSession_.Id, err);
							viewingSession_.ReportError("DocumentRequiresAPassword", 100);
						}
						else if (pageCountTask.IsFaulted)
						{
							TaskHelper.ReportConvertError(viewingSession_, ex);
						}
					}
					catch (Exception subEx)
					{
						// Keeps a failure while reporting from escaping the completion task.
						logger.Error(subEx, "An exception handler failed.");
					}
				} finally {
					// After a normal WaitAll every worker has finished, so EndTransmission follows
					// the last page report. When the page count task faults, this runs without
					// waiting for the workers.
					timer.Dispose();
					this.EndTransmission();
					NlogExtensions.EndTask( logger );
				}
			} );
		}

		/// <summary>
		/// Requests one page, optionally copies it to group state and publishes it. Password errors
		/// are rethrown untouched for the completion task. Other errors are logged, the page is
		/// marked failed when it may not be retried, and the error is reported to the session.
		/// After that, timeouts are rethrown and other errors are swallowed, so the worker moves on
		/// to its next page.
		/// </summary>
		void ConvertPage( int currentPageNumber, ViewingSession viewingSession_, ConversionOptions options, Func<int> getPageCount, string sourceDocumentFileName )
		{
			MiveNia.Document document = viewingSession_.GetDocument();
            var viewingSessionProperties = viewingSession_.GetCreationProperties();

			MiveNia.Page page = new MiveNia.Page( document, currentPageNumber );

			string fileName = String.Empty;

			try {
				fileName = this.serviceLocator.PccPdfConversionService.RequestSinglePage( sourceDocumentFileName, page, viewingSession_, options.TargetExtension, false, options.StopTime, getPageCount );
				if (options.MustCopyToGroupState)
				{
					viewingWorkflowManager.CopyIntermediateFileToGroupState(viewingSession_, fileName, currentPageNumber, viewingSessionProperties, options.TargetExtension);
				}

				// Published only after any group state copy has succeeded.
				Update( new IntermediatePageConversionData(sourceFileName: fileName, pageNumber: currentPageNumber));
			} catch ( Exception ex ) {
				if (TaskHelper.IsPdfPasswordError(ex))
				{
					// Rethrown before any page is marked, so a password error is handled once for
					// the whole document.
					throw;
				}

				logger.Error( ex, String.Format( "PDF Conversion Service failed to convert page {0} @ {1}", currentPageNumber, document.DocumentID ) );

				var page_ = viewingSession_.GetPage( currentPageNumber );

				// Pages that may be retried are left unmarked; others are marked failed with
				// status 580.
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

				TaskHelper.ReportConvertError( viewingSession_, ex );

				// We let timeout exceptions propagate up the stack.
				if (ex is TimeoutException)
				{
					// A timeout ends this worker's loop and faults its task, which the completion
					// task then logs; on page 0 it also faults every worker waiting on it.
					throw;
				}
			}
		}
	}
}
