/*
 * Manages the document side of viewing sessions: acquiring a session's source document from a URL
 * or from the user documents folder, serving source and comparison documents as streams, preparing
 * image watermarks, producing comparison results, and periodic housekeeping. Acquisition,
 * watermark and comparison work is validated on the calling thread and then run in unawaited
 * background tasks; failures inside those tasks are not rethrown but reported by stopping or
 * erroring the session through the properties repository. Housekeeping runs in two stages:
 * ExpireOldSessions marks sessions and their documents as expired, and DeleteOldExpiredSessions
 * later deletes cached data for sessions that have been expired longer than the session timeout.
 * DeleteOldTempFiles separately prunes the working temp and group state folders by file age.
 * WorkFileId is the JSON shape of a work file id with an optional affinity token.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ninject;

#pragma warning disable CS1701// Assuming assembly reference matches identity

namespace Service.Domain
{
    /// <summary>
    /// Holds no per-call state of its own; every method reads configuration and delegates storage,
    /// conversion and download work to the injected repositories and services, so instances can be
    /// shared across requests as far as this class is concerned.
    /// </summary>
    class ViewingSessionService : IViewingSessionService
    {
        /// <summary>
        /// Used only for the comparison signal, which decides whether a comparison run starts.
        /// </summary>
        private readonly IGroupStateRepository groupStateRepository;
        /// <summary>
        /// Session records: finds old and expired sessions, stores watermark data, and receives the
        /// stop and error notifications raised by the background tasks.
        /// </summary>
        private readonly ServiceHost.HttpHandlers.MiveNia.IViewingSessionPropertiesRepository
            viewingSessionPropertiesRepository;

        /// <summary>
        /// Supplies the timeouts, folder paths and the stand-alone, RetainContext and Linux
        /// switches that pick branches throughout this class.
        /// </summary>
        private readonly MiveNia.IApplicationConfig applicationConfig;

        private readonly ServiceHost.HttpHandlers.MiveNia.IDocumentFileRepository documentFileRepository;
        private readonly IDocumentRepository documentRepository;
        /// <summary>
        /// This and the following conversion services are called mainly for DeleteCachedFiles
        /// during housekeeping; each returns false to signal that cleanup for a session should
        /// stop.
        /// </summary>
        private readonly MiveNia.IPccPdfConversionService pccPdfConversionService;
        private readonly MiveNia.IPccPdfProcessingService pccPdfProcessingService;
        private readonly MiveNia.IPccRasterConversionService pccRasterConversionServer;
        private readonly MiveNia.IPccVectorConversionService pccVectorConversionService;
        private readonly MiveNia.IPccOfficeConversionService pccOfficeConversionService;
        private readonly MiveNia.IPccHtmlConversionService pccHtmlConversionService;
        private readonly MiveNia.IPccEmailConversionService pccEmailConversionService;
        /// <summary>
        /// Besides cache deletion, produces the comparison result file used in
        /// BeginMakingComparisonResultDocumentAvailable.
        /// </summary>
        private readonly IPccDocumentConversionService pccDocumentConversionService;
        private readonly MiveNia.IPccPublicRequestService pccPublicRequestService;
        private readonly MiveNia.IPccWorkFileService pccWorkFileService;
        /// <summary>
        /// Starts conversion after a document has been stored when startConverting is
        /// "initialPages".
        /// </summary>
        private readonly IViewingWorkflowManager viewingWorkflowManager;
        /// <summary>
        /// Shared by all instances; also passed to the NlogExtensions task and request scopes
        /// opened inside background tasks.
        /// </summary>
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        
        /// <summary>
        /// Property name signalled in group state; only when SignalProperty returns true for it
        /// does a comparison run.
        /// </summary>
        const string comparisonCreatedSignalName = "Comparison_Created";

        /// <summary>
        /// Only stores each dependency; there are no null checks, so a null argument surfaces only
        /// when a method that uses that member runs.
        /// </summary>
        public ViewingSessionService(
            IGroupStateRepository groupStateRepository,
            ServiceHost.HttpHandlers.MiveNia.IViewingSessionPropertiesRepository viewingSessionPropertiesRepository,
            MiveNia.IApplicationConfig applicationConfig,
            ServiceHost.HttpHandlers.MiveNia.IDocumentFileRepository documentFileRepository,
            IDocumentRepository documentRepository,
            MiveNia.IPccPdfConversionService pccPdfConversionService,
            MiveNia.IPccPdfProcessingService pccPdfProcessingService,
            MiveNia.IPccRasterConversionService pccRasterConversionServer,
            MiveNia.IPccVectorConversionService pccVectorConversionService,
            MiveNia.IPccOfficeConversionService pccOfficeConversionService,
            MiveNia.IPccHtmlConversionService pccHtmlConversionService,
            MiveNia.IPccEmailConversionService pccEmailConversionService,
            IPccDocumentConversionService pccDocumentConversionService,
            MiveNia.IPccPublicRequestService pccPublicRequestService,
            MiveNia.IPccWorkFileService pccWorkFileService,
            IViewingWorkflowManager viewingWorkflowManager)
        {
            this.groupStateRepository = groupStateRepository;
            this.viewingSessionPropertiesRepository = viewingSessionPropertiesRepository;
            this.applicationConfig = applicationConfig;
            this.documentFileRepository = documentFileRepository;
            this.documentRepository = documentRepository;
            this.pccPdfConversionService = pccPdfConversionService;
            this.pccPdfProcessingService = pccPdfProcessingService;
            this.pccRasterConversionServer = pccRasterConversionServer;
            this.pccVectorConversionService = pccVectorConversionService;
            this.pccOfficeConversionService = pccOfficeConversionService;
            this.pccHtmlConversionService = pccHtmlConversionService;
            this.pccEmailConversionService = pccEmailConversionService;
            this.pccDocumentConversionService = pccDocumentConversionService;
            this.pccPublicRequestService = pccPublicRequestService;
            this.pccWorkFileService = pccWorkFileService;
            this.viewingWorkflowManager = viewingWorkflowManager;
        }


        /// <summary>
        /// Marks sessions older than the cut-off as expired and expires their document records; for
        /// sessions created with serverCaching "none" it also deletes cached conversion output at
        /// once instead of waiting for DeleteOldExpiredSessions.
        /// </summary>
        public void ExpireOldSessions(DateTime? cutOff = null)
        {
            // With no cut-off the current UTC time is used, so every session the repository
            // reports as older than now is expired.
            DateTime expireTime = DateTime.UtcNow;
            if (cutOff != null)
                expireTime = cutOff.Value;
            // Each session is handled independently; only the early-cleanup block is guarded, so
            // an exception from ExpireSession or the repository checks ends the whole pass.
            foreach (var viewingSession in viewingSessionPropertiesRepository.GetOldViewingSessions(expireTime))
            {
                // The session is expired first, whatever happens to its document below.
                viewingSession.ExpireSession(expireTime);
                // When no document was uploaded for this session only the document record is
                // expired; there is nothing cached to delete.
                if (documentFileRepository.DocumentIsUploaded(viewingSession.Id))
                {
                    var document = viewingSession.GetDocument();
                    // A session whose document id differs from its own id uses a document
                    // identified elsewhere, so only this session's document record is expired and
                    // the shared document's caches are left alone.
                    if (document.DocumentID != viewingSession.Id)
                    {
                        documentFileRepository.ExpireDocument(viewingSession.Id, expireTime);
                        continue;
                    }

                    // Early cleanup applies only to sessions created with serverCaching "none".
                    if (viewingSession.GetCreationProperties().serverCaching == "none")
                    {
                        try
                        {
                            // Skipping documents already expired keeps repeated passes from
                            // deleting the same document twice.
                            if (!documentFileRepository.DocumentIsExpired(viewingSession.Id))
                            {
                                documentFileRepository.ExpireDocument(viewingSession.Id, expireTime);
                                // Each deletion returns false to stop: the first false result
                                // skips the remaining deletions for this session, so the session's
                                // stored contents are removed only when every earlier step
                                // succeeded.
                                if (!pccPdfConversionService.DeleteCachedFiles(document))
                                    continue;
                                if (!pccPdfProcessingService.DeleteCachedFiles(document))
                                    continue;
                                if (!pccVectorConversionService.DeleteCachedFiles(document))
                                    continue;
                                if (!pccRasterConversionServer.DeleteCachedFiles(document))
                                    continue;
                                if (!pccHtmlConversionService.DeleteCachedFiles(document))
                                    continue;
                                if (!pccEmailConversionService.DeleteCachedFiles(document))
                                    continue;
                                if (!documentFileRepository.DeleteDocument(document))
                                    continue;
                                if (!documentRepository.DeleteDocument(document))
                                    continue;
                                viewingSessionPropertiesRepository.DeleteDocumentContents(viewingSession.Id);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Logged at Info and swallowed so one failing session does not stop
                            // the pass over the rest.
                            logger.Info(ex, "Unable to perform early cache clean up");
                        }
                    }
                }
                else
                {
                    documentFileRepository.ExpireDocument(viewingSession.Id, expireTime);
                }
            }
        }

        /// <summary>
        /// Second housekeeping stage: for sessions already expired before the cut-off, deletes
        /// caches, document files and records once the document has been expired for longer than
        /// the session timeout.
        /// </summary>
        public void DeleteOldExpiredSessions(DateTime? cutOff = null)
        {
            DateTime expireTime = DateTime.UtcNow;
            if (cutOff != null)
                expireTime = cutOff.Value;

            // With RetainContext set nothing is ever deleted here; sessions stay expired but keep
            // their data.
            if (applicationConfig.RetainContext)
                return;

            // Gives expired documents a grace period of one session timeout; for example a cut-off
            // of 12:00:00 with ViewingSessionTimeoutSeconds 1200 yields 11:40:00, and only
            // documents expired before that are deleted.
            DateTime deleteTime = expireTime.Subtract(new TimeSpan(0, 0, applicationConfig.ViewingSessionTimeoutSeconds)); // cut off point from which to delete

            // Round-trip "o" format in UTC with invariant culture, the string form
            // DocumentExpiredBefore compares against; a cut-off passed with Local kind is
            // converted to UTC here.
            string deleteTimeAsXmlString = deleteTime.ToUniversalTime().ToString("o", System.Globalization.CultureInfo.InvariantCulture);

            // Each session id is processed in its own try so a failure moves on to the next id.
            foreach (string viewingSessionId in viewingSessionPropertiesRepository.GetOldExpiredViewingSessions(expireTime))
            {
                try
                {
                    // Sessions expired more recently than the grace cut-off are left for a later
                    // call.
                    if (documentFileRepository.DocumentExpiredBefore(viewingSessionId, deleteTimeAsXmlString))
                    {
                        // The document is rebuilt from the session id alone, so deletion targets
                        // the document keyed by that id.
                        var document = new MiveNia.Document(viewingSessionId);
                        if (!pccPdfConversionService.DeleteCachedFiles(document))
                            continue;
                        if (!pccDocumentConversionService.DeleteCachedFiles(document))
                            continue;
                        if (!pccVectorConversionService.DeleteCachedFiles(document))
                            continue;
                        if (!pccHtmlConversionService.DeleteCachedFiles(document))
                            continue;
                        if (!pccEmailConversionService.DeleteCachedFiles(document))
                            continue;
                        if (!documentFileRepository.DeleteDocument(document))
                            continue;
                        if (!documentRepository.DeleteDocument(document))
                            continue;
                        if (!pccRasterConversionServer.DeleteCachedFiles(document))
                            continue;
                        // Reached only when every deletion above returned true; any false result
                        // leaves the session record in place.
                        viewingSessionPropertiesRepository.DeleteViewingSessionAndDocument(viewingSessionId);
                    }
                }
                catch (Exception ex)
                {
                    // Logged at Info and swallowed; the loop continues with the next session id.
                    logger.Info(ex, "Unable to clean up a deleted viewing session");
                }
            }
        }

        /// <summary>
        /// Removes stale files and empty folders under the working temp folder and stale .txt files
        /// in the group state folder, measured against one age threshold; does nothing when
        /// RetainContext is set.
        /// </summary>
        public void DeleteOldTempFiles()
        {
            if (applicationConfig.RetainContext)
                return;

            // Threshold is twice the session timeout plus twice the cache period plus 1800
            // seconds; for example a 1200 second timeout and 3600 second cache period give 2400 +
            // 7200 + 1800 = 11400 seconds.
            int temporaryFileExpirationSeconds = (applicationConfig.ViewingSessionTimeoutSeconds * 2) +
                                                 (applicationConfig.CacheExpirationPeriodSeconds * 2) +
                                                 1800; //30 minutes more
            DateTime cut;
            {
                DateTime now = DateTime.UtcNow;
                // Negative seconds move the cut-off into the past; anything last written before it
                // is considered stale.
                cut = now.AddSeconds(-temporaryFileExpirationSeconds);
            }

            // Delete old files in working temp folder
            try
            {
                // Recursive over all subfolders; the first exception, for example a locked file,
                // ends this loop, and the remaining files wait for the next call.
                foreach (string path in Directory.GetFiles(applicationConfig.WorkingTempFolder, "*.*", SearchOption.AllDirectories))
                {
                    if (File.GetLastWriteTimeUtc(path) < cut)
                    {
                        File.Delete(path);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Failed to complete clean-up of the temp cache");
            }

            // Delete old empty folders in working temp folder
            try
            {
                foreach (string path in Directory.GetDirectories(applicationConfig.WorkingTempFolder, "*.*", SearchOption.AllDirectories))
                {
                    // Folders are judged by creation time, not write time, and only folders that
                    // are also empty are removed.
                    if (Directory.GetCreationTimeUtc(path) < cut)
                    {
                        // Checked per folder at the moment it is reached, so a folder emptied by
                        // the file pass above qualifies; a parent whose empty child is deleted
                        // later in the same loop is not removed until a later call.
                        if (Directory.GetFiles(path).Length < 1 && Directory.GetDirectories(path).Length < 1)
                        {
                            Directory.Delete(path);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Failed to complete folder clean-up of the temp cache");
            }
            
            // Delete old files in group state folder
            try
            {
                // Only top-level .txt files in the group state folder are considered; each stage
                // has its own try so a failure here does not undo the earlier stages.
                foreach (string path in Directory.EnumerateFiles(applicationConfig.GroupStateFolder, "*.txt", SearchOption.TopDirectoryOnly))
                {
                    if (File.GetLastWriteTimeUtc(path) < cut)
                    {
                        File.Delete(path);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Failed to complete clean-up of group state");
            }            
        }

        /// <summary>
        /// Returns a readable stream of the session's source document; the caller owns and must
        /// dispose it.
        /// </summary>
        public Stream GetDocument(ViewingSession viewingSession)
        {
            // Outside stand-alone mode the document comes from the document repository as a
            // streamed response covering the whole document (no range).
            if (!applicationConfig.ServerIsStandAlone)
            {
                var response = GetPartialDocument(viewingSession);

                response.EnsureSuccessStatusCode();

                return response.Response;
            }

            var document = viewingSession.GetDocument();
            // Expiration is expressed as milliseconds elapsed since a fixed epoch plus
            // PageInteractiveTimeout, the form MakeSourceDocumentAvailable takes.
            long fileExpirationInMsSince2013 = (long)(DateTime.UtcNow - new DateTime(2013, 1, 1)).TotalMilliseconds + applicationConfig.PageInteractiveTimeout;
            string path = documentFileRepository.MakeSourceDocumentAvailable(document, fileExpirationInMsSince2013);

            // FileShare.Read lets other readers open the same local copy while this stream is
            // open.
            return new FileStream(path, FileMode.Open, FileAccess.Read, System.IO.FileShare.Read);
        }

		/// <summary>
		/// Opens the session's document from the repository, optionally limited to a range; with no
		/// range the whole document is requested.
		/// </summary>
		public IStreamedHttpResponse GetPartialDocument(ViewingSession viewingSession, string range = null)
		{
			var document = viewingSession.GetDocument();

			if (!applicationConfig.ServerIsStandAlone)
			{
				return documentRepository.OpenDocumentForPartialReading(document, range);
			}

			// Stand-alone servers have no remote repository to read from, so partial reads are not
			// supported there; GetDocument avoids this path in that mode.
			throw new NotSupportedException();
		}

		/// <summary>
		/// Returns a stream for one of the two source documents of a comparison session; remote
		/// mode waits for the upload first, stand-alone mode opens a local copy.
		/// </summary>
		public Stream GetComparisonSourceDocument(ViewingSession viewingSession, MiveNia.ComparisonSourceDocumentType sourceDocumentType)
		{
			// The document is keyed directly by the session id rather than obtained from the
			// session.
			var document = new MiveNia.Document(viewingSession.Id);

			if (!applicationConfig.ServerIsStandAlone)
			{
				// Wait for initial validation and download to complete on first use
				if (applicationConfig.DocumentAcquisitionTimeout > 0)
					documentFileRepository.WaitForComparisonSourceDocumentToBeUploaded(document.DocumentID, sourceDocumentType, applicationConfig.DocumentAcquisitionTimeout);
				else
					throw new System.TimeoutException(String.Format("Timeout error, waiting for comparison source {0} document to be avaialble '{1}'", sourceDocumentType, document.DocumentID));

				// Only reached after the wait above; a failing HTTP status throws from
				// EnsureSuccessStatusCode instead of returning an error body.
				var response = documentRepository.OpenComparisonSourceDocumentForReading(document, sourceDocumentType);

				response.EnsureSuccessStatusCode();

				return response.Response;
			}

			// Same epoch-based millisecond expiration as GetDocument, but extended by
			// DocumentAcquisitionTimeout.
			long fileExpirationInMsSince2013 = (long) (DateTime.UtcNow - new DateTime(2013, 1, 1)).TotalMilliseconds + applicationConfig.DocumentAcquisitionTimeout;
			string localPath = documentFileRepository.MakeComparisonSourceDocumentAvailable(document, sourceDocumentType, fileExpirationInMsSince2013);

			return new FileStream(localPath, FileMode.Open, FileAccess.Read, System.IO.FileShare.Read);
		}

        /// <summary>
        /// Validates the session's acquisition settings synchronously and then starts fetching the
        /// document in the background; returns true when a download or copy was started and false
        /// when documentSource is null, empty or "api", where nothing is fetched here.
        /// </summary>
        public bool TryAcquireDocument(ViewingSession viewingSession)
        {
            bool returnValue = false;
            ViewingSessionProperties viewingSessionProperties = viewingSession.GetCreationProperties();
            
            // A null or empty documentSource skips acquisition and returns false.
            if (viewingSessionProperties.documentSource != null && viewingSessionProperties.documentSource != string.Empty)
            {
                // Matching is case-insensitive, so "HTTP" and "Http" both select the download
                // path.
                switch (viewingSessionProperties.documentSource.ToLowerInvariant())
                {
                    case "http":

                        // externalId must be an absolute URI; a relative value throws
                        // UriFormatException before any task starts.
                        Uri documentUri = new Uri(viewingSessionProperties.externalId, UriKind.Absolute);
                        string sourceDocumentFileExtension = string.Empty;

                        if (viewingSessionProperties.documentExtension != null && viewingSessionProperties.documentExtension != string.Empty)
                        {                 
                            sourceDocumentFileExtension = viewingSessionProperties.documentExtension;

                            // Extensions are expected without the dot, for example "pdf"; ".pdf"
                            // is reported and rejected before the download starts.
                            if (sourceDocumentFileExtension.StartsWith("."))
                            {
                                viewingSession.ReportError("InvalidFileExtension", MiveNia.ReportError.WarningLevel.Warn);

                                throw new ArgumentException("The file extension should not begin with a period", nameof(viewingSessionProperties.documentExtension));
                            }
                        }
                        else
                        {
                            // Without an explicit extension it is taken from the URL path and
                            // stripped of its dot, for example "/files/report.PDF" becomes "PDF";
                            // a path without an extension leaves it empty.
                            sourceDocumentFileExtension = Path.GetExtension(documentUri.AbsolutePath);

                            if (sourceDocumentFileExtension != null && sourceDocumentFileExtension != string.Empty && sourceDocumentFileExtension.StartsWith("."))
                            {
                                sourceDocumentFileExtension = sourceDocumentFileExtension.Substring(1);
                            }
                        }

                        if (viewingSessionProperties.startConverting == "initialPages")
                        {
                            // make sure we have the content type if we are going to start conversion
                            if (viewingSessionProperties.contentType == null || viewingSessionProperties.contentType == string.Empty)
                            {
                                viewingSession.ReportError("MissingContentType", MiveNia.ReportError.WarningLevel.Warn);

                                throw new ArgumentException("The value is not acceptable when startConverting = " + viewingSessionProperties.startConverting, nameof(viewingSessionProperties.contentType));
                            }
                        }

                        // Read on the calling thread and passed to BeginTask inside the task, so
                        // the task's log scope is tied to the caller's ids.
                        var parentGid = CommonCode.NlogExtensions.GetGid();
                        var parentTaskId = CommonCode.NlogExtensions.GetTaskId();
                        
                        // The task is started but not awaited; the method returns true as soon as
                        // it is scheduled, and all outcomes are reported through the session
                        // rather than to the caller.
                        var downloadTask = new Task(() =>
                            {
                                ApiV1.InitializeGlobalTimers();

                                try
                                {
                                    CommonCode.NlogExtensions.BeginTask(logger, NLog.LogLevel.Info, "Downloading document", parentTaskId,0,null,parentGid);

                                    // The timer is disposed after the write, so it covers download
                                    // and storage but not PrepareForViewing.
                                    using (var timer = PccHandler.Kernel.Get<IStatisticsTimer>())
                                    {
                                        timer.Begin("Time|Document|HttpDownload");
                                        timer.AssociateWithViewingSession(viewingSession);

                                        CommonCode.NlogExtensions.BeginRequest(logger, "GET", documentUri.AbsolutePath, documentUri.Port);

                                        // Cache expiration for the downloaded copy: milliseconds
                                        // since the same fixed epoch plus
                                        // DocumentAcquisitionTimeout.
                                        long timeAndDateDocumentExpirationToCache = (long)(DateTime.UtcNow - new DateTime(2013, 1, 1)).TotalMilliseconds + applicationConfig.DocumentAcquisitionTimeout;
                                        using (IStreamedHttpResponse response = pccPublicRequestService.DownloadDocument(documentUri, timeAndDateDocumentExpirationToCache))
                                        {
                                            // The extension is passed by reference, so Write can
                                            // replace the value derived above.
                                            documentFileRepository.Write(viewingSession, response.Response, ref sourceDocumentFileExtension);
                                        }
                                    }

                                    // Conversion starts only after the document is fully written;
                                    // the content type was already required during validation when
                                    // startConverting is "initialPages".
                                    if (viewingSessionProperties.startConverting == "initialPages"
                                        && viewingSessionProperties.contentType != null
                                        && viewingSessionProperties.contentType != string.Empty)
                                    {
                                        viewingWorkflowManager.PrepareForViewing(viewingSession, viewingSessionProperties.contentType);
                                    }
                                }
                                catch (EndUserException eue)
                                {
                                    // An EndUserException carries its own error code, HTTP status
                                    // and error number, which are forwarded unchanged in the stop
                                    // notification.
                                    viewingSession.ReportError(eue.ErrorCode, MiveNia.ReportError.WarningLevel.Warn);
        
                                    DocumentAbortedNotificationParameters notificationParameters = new DocumentAbortedNotificationParameters();
                                    notificationParameters.httpStatus = eue.HttpStatus;
                                    notificationParameters.drarivanErrorNumber = eue.DrarivanErrorNumber;
                                    notificationParameters.endUserMessage = eue.Message;
                                    notificationParameters.serverLogMessage = "Could not write document to repository: " + eue;
                                    viewingSessionPropertiesRepository.StopViewingSession(viewingSession.Id, notificationParameters);
                                }
                                catch (Exception ex)
                                {
                                    // Any other failure is logged with the session id and URL and
                                    // reported with fixed values: status 580 and the
                                    // DownloadFailed number.
                                    logger.Error(ex, $"Document download failed (ViewingSessionId={viewingSession.Id}, URL={documentUri.ToString()})");
                                    viewingSession.ReportError("CouldNotAcquireDocument", MiveNia.ReportError.WarningLevel.Warn);
        
                                    try
                                    {
                                        DocumentAbortedNotificationParameters notificationParameters = new DocumentAbortedNotificationParameters();
                                        // The notification is built and sent inside its own try so
                                        // a failure while stopping the session is logged rather
                                        // than escaping the background task.
                                        notificationParameters.httpStatus = 580;
                                        notificationParameters.drarivanErrorNumber = EndUserException.DownloadFailed;
                                        notificationParameters.endUserMessage = "Document download failed";
                                        notificationParameters.serverLogMessage = "Document download failed: " + ex.Message;
                                        viewingSessionPropertiesRepository.StopViewingSession(viewingSession.Id, notificationParameters);
                                    }
                                    catch (Exception innerEx)
                                    {
                                        logger.Error(innerEx, "An exception handler failed.");
                                    }
                                }
                                CommonCode.NlogExtensions.EndTask(logger);
                            });
                        // Uses the default task scheduler; nothing keeps a reference to the task,
                        // so its completion is observed only through the session state it updates.
                        downloadTask.Start();
                        returnValue = true;
                        break;
                    
                    case "file":
                        this.TryAcquireDocumentFromFile(viewingSession);
                        returnValue = true;
                        break;
                    // "api" is accepted but acquires nothing here and leaves the return value
                    // false.
                    case "api":
                        break;

                    // Any other value throws synchronously before any background work starts.
                    default:
                        throw new ArgumentException("Value must be either 'http', 'api', null or an empty string", nameof(viewingSessionProperties.documentSource));
                        
                }
            }

            return returnValue;
        }
        
        /// <summary>
        /// Copies a document from UserDocumentFolder into the document repository in the
        /// background; externalId is a path relative to that folder and is validated, resolved and
        /// checked for existence before the copy task starts.
        /// </summary>
        private void TryAcquireDocumentFromFile(ViewingSession viewingSession)
        {
            ViewingSessionProperties viewingSessionProperties = viewingSession.GetCreationProperties();
            string documentFilename = viewingSessionProperties.externalId;

            // Chop any leading directory separator characters, so will treat them as relative
            if (documentFilename.StartsWith(Path.DirectorySeparatorChar.ToString()))
            {
                // Exactly one leading separator is removed, so "\reports\a.pdf" is treated as
                // "reports\a.pdf" under UserDocumentFolder.
                documentFilename = documentFilename.Substring(1);
            }
            else if ((!applicationConfig.IsLinuxSystem) && (documentFilename.StartsWith(Path.AltDirectorySeparatorChar.ToString())))
            {
                // On non-Linux systems a leading "/" is also treated as relative, matching the
                // wider separator set used below.
                documentFilename = documentFilename.Substring(1);
            }
            else if (Path.IsPathRooted(documentFilename))
            {
                // Remaining rooted forms, such as a drive-letter path, are rejected instead of
                // being combined with the folder.
                logger.Warn("Rooted paths are not allowed in externalId viewing session property. Path should be relative from UserDocumentsFolder in pcc.config.");
                viewingSession.ReportError("InvalidFileNameInExternalId", MiveNia.ReportError.WarningLevel.Warn);
                throw new ArgumentException("Invalid file name", nameof(viewingSessionProperties.externalId));
            }

            // The combined path is what the containment check, the existence check and the copy
            // all use.
            string documentPath = Path.Combine(applicationConfig.UserDocumentFolder, documentFilename);
            char[] allowedDirectorySeparators = null;
            // Linux accepts only its own separator when trimming trailing separators; other
            // systems trim both kinds.
            if (applicationConfig.IsLinuxSystem)
            {
                allowedDirectorySeparators = new char[] { Path.DirectorySeparatorChar };
            }
            else
            {
                allowedDirectorySeparators = new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            }

            // Verify that the file exists within the UserDocumentFolder to prevent unauthorized access of files outside the UserDocumentFolder
            DirectoryInfo parentFolder = new DirectoryInfo(Path.GetDirectoryName(Path.GetFullPath(documentPath).TrimEnd(allowedDirectorySeparators)));
            // Trailing separators are trimmed so the folder's FullName compares equal to the
            // FullName of a DirectoryInfo reached by walking up parents.
            DirectoryInfo userDocumentFolder = new DirectoryInfo(Path.GetFullPath(applicationConfig.UserDocumentFolder.TrimEnd(allowedDirectorySeparators)));
            // Walks up from the document's containing folder until it reaches UserDocumentFolder
            // or runs out of parents. Example with UserDocumentFolder C:\docs: "a\b.pdf" resolves
            // under C:\docs\a, whose parent matches; "..\x.pdf" resolves to C:\x.pdf, its folder
            // C:\ has no parent, and the walk ends at null. The comparison is an exact string
            // match on full names.
            while (parentFolder != null && parentFolder.FullName != userDocumentFolder.FullName)
            {
                parentFolder = parentFolder.Parent;
            }

            // A null result means the resolved path lies outside UserDocumentFolder, so the
            // request is reported and rejected.
            if (parentFolder == null)
            {
                viewingSession.ReportError("InvalidFileNameInExternalId", MiveNia.ReportError.WarningLevel.Warn);
                throw new ArgumentException("An attempt to access a file outside of UserDocumentFolder", nameof(viewingSessionProperties.externalId));
            }
 
            // Existence is checked only after containment, so paths outside the folder are
            // rejected with the same error code whether or not they exist.
            if (!File.Exists(documentPath))
            {
                viewingSession.ReportError("InvalidFileNameInExternalId", MiveNia.ReportError.WarningLevel.Warn);

                throw new ArgumentException("File not found", nameof(viewingSessionProperties.externalId));
            }

            string sourceDocumentFileExtension = string.Empty;

            if (viewingSessionProperties.documentExtension != null && viewingSessionProperties.documentExtension != string.Empty)
            {
                sourceDocumentFileExtension = viewingSessionProperties.documentExtension;

                if (sourceDocumentFileExtension.StartsWith("."))
                {
                    viewingSession.ReportError("InvalidFileExtension", MiveNia.ReportError.WarningLevel.Warn);

                    throw new ArgumentException("The file extension should not begin with a period", nameof(viewingSessionProperties.documentExtension));
                }
            }
            else
            {
                // Without an explicit extension it is taken from the file name and stripped of its
                // dot, for example "a.docx" gives "docx".
                sourceDocumentFileExtension = Path.GetExtension(documentPath);

                if (sourceDocumentFileExtension != null && sourceDocumentFileExtension != string.Empty && sourceDocumentFileExtension.StartsWith("."))
                {
                    sourceDocumentFileExtension = sourceDocumentFileExtension.Substring(1);
                }
            }

            if (viewingSessionProperties.startConverting == "initialPages")
            {
                // make sure we have the content type if we are going to start conversion
                if (viewingSessionProperties.contentType == null || viewingSessionProperties.contentType == string.Empty)
                {
                    viewingSession.ReportError("MissingContentType", MiveNia.ReportError.WarningLevel.Warn);

                    throw new ArgumentException("The value is not acceptable when startConverting = " + viewingSessionProperties.startConverting, nameof(viewingSessionProperties.contentType));
                }
            }

            // Captured before the task starts and passed to BeginTask, as in the HTTP path of
            // TryAcquireDocument.
            var parentGid = CommonCode.NlogExtensions.GetGid();
            var parentTaskId = CommonCode.NlogExtensions.GetTaskId();

            // Mirrors the download task in TryAcquireDocument, with the local file as the source
            // and "Document copy failed" in the fallback notification.
            var copyDocumentTask = new Task(() =>
            {
                ApiV1.InitializeGlobalTimers();

                try
                {

                    CommonCode.NlogExtensions.BeginTask(logger, NLog.LogLevel.Info, "Copying document", parentTaskId,0,null,parentGid);

                    using (var timer = PccHandler.Kernel.Get<IStatisticsTimer>())
                    {
                        timer.Begin("Time|Document|FileCopy");

                        timer.AssociateWithViewingSession(viewingSession);

                        // The source file is opened with default sharing for reading, which lets
                        // other readers open it but blocks writers until the copy finishes.
                        using (var documentFile = new FileStream(documentPath, FileMode.Open, FileAccess.Read))
                        {
                            // The extension may be replaced by Write through the reference
                            // parameter.
                            documentFileRepository.Write(viewingSession, documentFile, ref sourceDocumentFileExtension);
                        }
                    }

                    if (viewingSessionProperties.startConverting == "initialPages"
                        && viewingSessionProperties.contentType != null
                        && viewingSessionProperties.contentType != string.Empty)
                    {
                        viewingWorkflowManager.PrepareForViewing(viewingSession, viewingSessionProperties.contentType);
                    }
                }
                catch (EndUserException eue)
                {
                    // Errors raised with end-user details are forwarded as they are; the catch
                    // below handles everything else with status 580.
                    viewingSession.ReportError(eue.ErrorCode, MiveNia.ReportError.WarningLevel.Warn);

                    DocumentAbortedNotificationParameters notificationParameters = new DocumentAbortedNotificationParameters();
                    notificationParameters.httpStatus = eue.HttpStatus;
                    notificationParameters.drarivanErrorNumber = eue.DrarivanErrorNumber;
                    notificationParameters.endUserMessage = eue.Message;
                    notificationParameters.serverLogMessage = "Could not write document to repository: " + eue;
                    viewingSessionPropertiesRepository.StopViewingSession(viewingSession.Id, notificationParameters);
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"Document copy failed (ViewingSessionId={viewingSession.Id}, URL={documentPath})");
                    viewingSession.ReportError("CouldNotAcquireDocument", MiveNia.ReportError.WarningLevel.Warn);

                    try
                    {
                        DocumentAbortedNotificationParameters notificationParameters = new DocumentAbortedNotificationParameters();
                        // Uses the same DownloadFailed number as the HTTP path, so callers cannot
                        // tell a failed copy from a failed download by number alone.
                        notificationParameters.httpStatus = 580;
                        notificationParameters.drarivanErrorNumber = EndUserException.DownloadFailed;
                        notificationParameters.endUserMessage = "Document copy failed";
                        notificationParameters.serverLogMessage = "Document copy failed: " + ex.Message;
                        viewingSessionPropertiesRepository.StopViewingSession(viewingSession.Id, notificationParameters);
                    }
                    catch (Exception innerEx)
                    {
                        logger.Error(innerEx, "An exception handler failed.");
                    }
                }
                CommonCode.NlogExtensions.EndTask(logger);
            });
            copyDocumentTask.Start();
        }

        /// <summary>
        /// Turns the session's watermark settings into internal watermark data. When any watermark
        /// is an image, each image source is resolved to a local file path in a background task
        /// before the data is written; otherwise the data is written at once.
        /// </summary>
        public void BeginMakingWatermarkDataAvailable(ViewingSession viewingSession)
        {
            ViewingSessionProperties viewingSessionProperties = viewingSession.GetCreationProperties();
            // With no watermarks nothing is written for the session.
            if (viewingSessionProperties.watermarks.Any())
            {
                WatermarkPropertiesInternal watermarks = new WatermarkPropertiesInternal(viewingSessionProperties.watermarks);

                // Text-only watermark sets need no downloads and take the synchronous branch at
                // the end.
                if (watermarks.ContainImageWatermarks())
                {
                    var parentGid = CommonCode.NlogExtensions.GetGid();
                    var parentTaskId = CommonCode.NlogExtensions.GetTaskId();
                    // Started and not awaited; the internal watermark data exists only after every
                    // image watermark has been resolved.
                    var downloadWatermarkTask = new Task(() =>
                    {
                        ApiV1.InitializeGlobalTimers();
                        string documentUrl = null;
                        string createFileUrl = null;
                        string fileId = null;

                        try
                        {
                            CommonCode.NlogExtensions.BeginTask(logger, NLog.LogLevel.Info, "Downloading watermark images", parentTaskId,0,null,parentGid);

                            // Watermarks are processed in order; the first failure jumps to the
                            // catch, so no watermark data is written and the session is stopped.
                            foreach (WatermarkProperties watermark in watermarks.watermarks)
                            {
                                // Reset for each watermark so the failure log below reports the
                                // watermark that failed, not an earlier one.
                                documentUrl = null;
                                createFileUrl = null;
                                fileId = null;

                                // Non-image watermarks pass through unchanged and are written with
                                // the rest.
                                if (watermark.type == "image")
                                {
                                    // An absolute URL is downloaded and stored as a new work file
                                    // with a "png" extension; the id of that work file is read
                                    // from the JSON response body.
                                    if (Uri.IsWellFormedUriString(watermark.src, UriKind.Absolute))
                                    {
                                        documentUrl = watermark.src;
                                        var documentUri = new Uri(documentUrl);
                                        long timeAndDateDocumentExpirationToCache = (long)(DateTime.UtcNow - new DateTime(2013, 1, 1)).TotalMilliseconds + applicationConfig.DocumentAcquisitionTimeout;
                                        using (IStreamedHttpResponse response = pccPublicRequestService.DownloadDocument(documentUri, timeAndDateDocumentExpirationToCache))
                                        {
                                            // A failing status from work file creation throws at
                                            // EnsureSuccessStatusCode and fails the whole
                                            // watermark set.
                                            var createWorkFileRsp = pccWorkFileService.CreateWorkFile("png", response.Response, viewingSessionProperties.serverCaching, ApiV1.DocumentInteractiveTimeoutAlarm, 0);
                                            createWorkFileRsp.EnsureSuccessStatusCode();
                                            var id = JsonConvert.DeserializeObject<MiveNia.WorkFileServiceCreateWorkFileResponse>(createWorkFileRsp.Body);
                                            fileId = id.fileId;
                                        }
                                    }
                                    else if (watermark.src.Length == 22)
                                    {
                                        // A source of exactly 22 characters is treated as an
                                        // existing work file id and used as is.
                                        byte[] fileIdAsBytes = CommonCode.Encoder.DecodeBase64Url(watermark.src);
                                        fileId = watermark.src;
                                    }
                                    else
                                    {
                                        // Any other source is invalid; the exception is caught
                                        // below and stops the session with
                                        // WatermarkImageDownloadFailed.
                                        throw new EndUserException(String.Format("Invalid image watermark 'src' property has been provided {0}.", watermark.src));
                                    }

                                    // The session's creation time is parsed as UTC with invariant
                                    // culture so the age below is computed in UTC.
                                    var _creationTime = DateTime.Parse(viewingSession.GetCreationProperties().creationTime, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal);
                                    TimeSpan timeSinceViewingSessionCreated = DateTime.UtcNow.Subtract(_creationTime);
                                    // Remaining session lifetime in seconds: with a 1200 second
                                    // timeout and a session created 300 seconds ago, 1200 - 300 =
                                    // 900. A session older than its timeout produces zero or a
                                    // negative value, which is passed on unchanged.
                                    int expirationTimeSeconds = applicationConfig.ViewingSessionTimeoutSeconds - (int)timeSinceViewingSessionCreated.TotalSeconds;
                                    
                                    // Returns a JSON string whose primary entry holds the local
                                    // path of the work file contents.
                                    var makeAvailableRsp = pccWorkFileService.MakeWorkFileContentsAvailable(fileId, expirationTimeSeconds, ApiV1.DocumentInteractiveTimeoutAlarm);
                                    var rspData = JsonConvert.DeserializeObject<MiveNia.WorkFileServiceMakeWorkFileContentsAvailableResponse>(makeAvailableRsp);
                                    // The source is replaced in place, so the written data refers
                                    // to a local file rather than a URL or id.
                                    watermark.src = rspData.data.Primary().localPath;
                                }
                            }

                            // Written once, after every image watermark has been resolved.
                            viewingSessionPropertiesRepository.WriteInternalWatermarkData(viewingSession.Id, watermarks);
                        }
                        catch (Exception ex)
                        {
                            // Picks the most specific message from whichever values were set for
                            // the failing watermark; when none is set, nothing is logged here
                            // apart from the session report below.
                            if (!string.IsNullOrEmpty(fileId))
                            {
                                logger.Error(ex, $"Failed to make watermark image contents available on WorkFile service (ViewingSessionId={viewingSession.Id}, WorkFileId={fileId}, URL={documentUrl})");
                            }
                            else if (!string.IsNullOrEmpty(createFileUrl))
                            {
                                logger.Error(ex, $"Failed to create WorkFile for watermark image (ViewingSessionId={viewingSession.Id}, URL={createFileUrl})");
                            }
                            else if (!string.IsNullOrEmpty(documentUrl))
                            {
                                logger.Error(ex, $"Failed to download watermark image (ViewingSessionId={viewingSession.Id}, URL={documentUrl})");
                            }
                            viewingSession.ReportError("CouldNotAcquireWatermarkImage", MiveNia.ReportError.WarningLevel.Warn);

                            try
                            {
                                DocumentAbortedNotificationParameters notificationParameters = new DocumentAbortedNotificationParameters();
                                notificationParameters.httpStatus = 580;
                                notificationParameters.drarivanErrorNumber = EndUserException.WatermarkImageDownloadFailed;
                                notificationParameters.endUserMessage = "Watermark image download failed";
                                notificationParameters.serverLogMessage = "Watermark image download failed: " + ex.Message;
                                viewingSessionPropertiesRepository.StopViewingSession(viewingSession.Id, notificationParameters);
                            }
                            catch (Exception innerEx)
                            {
                                logger.Error(innerEx, "An exception handler failed.");
                            }
                        }
                        CommonCode.NlogExtensions.EndTask(logger);                        
                    });
                    downloadWatermarkTask.Start();
                }
                else
                {
                    // Written synchronously because text watermarks need no resolution.
                    viewingSessionPropertiesRepository.WriteInternalWatermarkData(viewingSession.Id, watermarks); // Data does not need to be updated in any way
                }
            }
        }
        
        /// <summary>
        /// Produces the comparison result for a comparison session and stores it as the session's
        /// document in a background task, provided the group state signal for the session's
        /// document returns true.
        /// </summary>
        public void BeginMakingComparisonResultDocumentAvailable(ViewingSession viewingSession)
        {
            // Keyed by the session id, the same document the result is written for.
            var document = new MiveNia.Document(viewingSession.Id);

            // When SignalProperty returns false the method returns without counting or comparing.
            if (!groupStateRepository.SignalProperty(document, comparisonCreatedSignalName)) return;

            var reportAggregator = PccHandler.Kernel.Get<IReportAggregator>();
            // Counted when the comparison is started, before it runs, so failed comparisons are
            // included in the total.
            reportAggregator.AddValueToTotal("documentsProcessed", 1);
            
            // Not awaited; results and failures appear only through the session's document and its
            // stop or error state.
            var compareDocumentsTask = new Task(() =>
            {
                ApiV1.InitializeGlobalTimers();

                try
                {
                    var gid = CommonCode.NlogExtensions.GetGid();
                    var taskId = CommonCode.NlogExtensions.GetTaskId();
                    CommonCode.NlogExtensions.BeginTask(logger, NLog.LogLevel.Info, "Comparing Word Documents", taskId,0,null,gid);
                    
                    // Result file expiration: milliseconds since the fixed epoch plus
                    // DocumentInteractiveTimeout, the same timeout used for the conversion
                    // context.
                    long timeAndDateDocumentExpirationToCache = (long)(DateTime.UtcNow - new DateTime(2013, 1, 1)).TotalMilliseconds + applicationConfig.DocumentInteractiveTimeout;
                    DocumentConversionContext context = viewingSession.GetDocumentConversionContext(applicationConfig.DocumentInteractiveTimeout);
                    var viewingSessionProperties = viewingSession.GetCreationProperties();
                    // RequestComparisonResultDocument returns a local file path; FileMode.Open
                    // means a missing file throws, which lands in the general catch.
                    using (FileStream fileStream = new FileStream(pccDocumentConversionService.RequestComparisonResultDocument(context.contextId, document, viewingSessionProperties, timeAndDateDocumentExpirationToCache), FileMode.Open))
                    {
                        string contentType = string.Empty;
                        // An empty content type is passed by reference and may be set by Write.
                        documentFileRepository.Write(viewingSession, fileStream, ref contentType);
                    }
                }
                catch (PasswordProtectedDocumentException)
                {
                    // A password-protected source errors the session with status 480 rather than
                    // stopping it.
                    try
                    {
                        DocumentAbortedNotificationParameters notificationParameters = new DocumentAbortedNotificationParameters();
                        notificationParameters.endUserMessage = "Document requires a password";
                        notificationParameters.httpStatus = 480;
                        notificationParameters.drarivanErrorNumber = EndUserException.DocumentRequiresAPassword;
                        viewingSessionPropertiesRepository.ErrorViewingSession(viewingSession.Id, notificationParameters);

                        viewingSession.ReportError("DocumentRequiresAPassword", MiveNia.ReportError.WarningLevel.Warn);
                    }
                    catch (Exception innerEx)
                    {
                        logger.Error(innerEx, "An exception handler failed.");
                    }
                }
                catch (TooManyPagesInSourceDocumentException)
                {
                    // Too many pages also errors the session with status 480, using the exception
                    // type's own error code in place of an end-user message.
                    try
                    {
                        DocumentAbortedNotificationParameters notificationParameters = new DocumentAbortedNotificationParameters();
                        notificationParameters.errorCode = TooManyPagesInSourceDocumentException.ErrorCode;
                        notificationParameters.httpStatus = 480;
                        viewingSessionPropertiesRepository.ErrorViewingSession(viewingSession.Id, notificationParameters);

                        viewingSession.ReportError(TooManyPagesInSourceDocumentException.ErrorCode, MiveNia.ReportError.WarningLevel.Warn);
                    }
                    catch (Exception innerEx)
                    {
                        logger.Error(innerEx, "An exception handler failed.");
                    }
                }
                catch (Exception ex)
                {
                    // Any other failure stops the session with status 580 and the
                    // CouldNotCompareDocuments number.
                    logger.Error(ex, "Failed to compare documents.");

                    try
                    {
                        DocumentAbortedNotificationParameters notificationParameters = new DocumentAbortedNotificationParameters();
                        notificationParameters.endUserMessage = "CouldNotCompareDocuments";
                        notificationParameters.httpStatus = 580;
                        notificationParameters.drarivanErrorNumber = EndUserException.CouldNotCompareDocuments;

                        viewingSessionPropertiesRepository.StopViewingSession(viewingSession.Id, notificationParameters);

                        viewingSession.ReportError("CouldNotCompareDocuments", MiveNia.ReportError.WarningLevel.Warn);
                    }
                    catch (Exception innerEx)
                    {
                        logger.Error(innerEx, "An exception handler failed.");
                    }
                }
                finally
                {
                    CommonCode.NlogExtensions.EndTask(logger);
                }
            });
            compareDocumentsTask.Start();
        }
    }

    // Json formatted file id that encapsulates its affinity token it it is available
    public class WorkFileId
    {
        /// <summary>
        /// Identifier of the work file; always serialized.
        /// </summary>
        public string fileId { get; set; }
        /// <summary>
        /// Optional; left out of the JSON when null.
        /// </summary>
        public string affinityToken { get; set; }

        /// <summary>
        /// Follows the Newtonsoft.Json ShouldSerialize&lt;PropertyName&gt; convention: returning
        /// false omits affinityToken, so an id without a token serializes with fileId alone.
        /// </summary>
        public bool ShouldSerializeaffinityToken()
        {
            if (affinityToken == null)
                return false;
            return true;
        }
    }
}
