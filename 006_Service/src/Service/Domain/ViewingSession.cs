/*
 * Represents one viewing session and lazily loads its creation properties, source document, file
 * extension, secret key and watermark data, caching each behind a shared mutex with a check, lock
 * and recheck. Named signals kept in the group state repository, and mirrored in a local set, keep
 * expensive one-time work to a single run: building the text search context, building the
 * conversion context, reporting the first page time and expiring the session. When resources are
 * stored in RAM, only the local signal set is used. Callers that need a context ask for it, start
 * the work if no one has, then poll or check the matching "created" signal before reading the
 * stored result.
 */
using NLog;
using Newtonsoft.Json;
using MiveNia;
using ServiceHost.HttpHandlers;
using Service.Domain.ConversionTasks;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using CommonCode;
using Service.Infrastructure;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using Ninject;
using System.Globalization;

namespace Service.Domain
{
    /// <summary>
    /// Each instance is keyed by the viewing session id, and every group-state call uses a Document
    /// built from that id as its key.
    /// </summary>
    class ViewingSession : IViewingSession
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Names of the signals and the stored value in the group state repository; each signal is
        /// set at most once per session.
        /// </summary>
        private const string sessionExpirationDataName = "ViewingSessionExpirationData";
        private const string sessionExpiredSignalName = "ViewingSessionExpiration";
        private const string firstPageTimeReportedSignalName = "FirstPageReported";
        private const string searchContextCreatedSignalName = "SearchContext_Created";
        private const string searchContextCreatingSignalName = "SearchContext_Creating";
        private const string documentConversionContextCreatedSignalName = "DocumentConversionContext_Created";
        private const string documentConversionContextCreatingSignalName = "DocumentConversionContext_Creating";
        private readonly IServiceLocator serviceLocator;
        private ServiceHost.HttpHandlers.MiveNia.IViewingSessionPropertiesRepository viewingSessionPropertiesRepository;
        private ServiceHost.HttpHandlers.MiveNia.IDocumentFileRepository documentFileRepository;
        private IApplicationConfig applicationConfig;
        private IGroupStateRepository groupStateRepository;
        private readonly IStatisticsRepository statisticsRepository;
        private readonly IPccErrorReportingService errorReportingService;
        private readonly IDocumentRepository documentRepository;
        private readonly IDocumentSearchContextRepository documentSearchContextRepository;
        private readonly IDocumentConversionContextRepository documentConversionContextRepository;

        /// <summary>
        /// A null creationProperties leaves the present flag false, so GetCreationProperties will
        /// later load the properties from the repository.
        /// </summary>
        public ViewingSession(string viewingSessionId, ViewingSessionProperties creationProperties, IServiceLocator serviceLocator, ServiceHost.HttpHandlers.MiveNia.IViewingSessionPropertiesRepository viewingSessionPropertiesRepository, ServiceHost.HttpHandlers.MiveNia.IDocumentFileRepository documentFileRepository, IApplicationConfig applicationConfig, IGroupStateRepository groupStateRepository, IStatisticsRepository statisticsRepository, IDocumentRepository documentRepository, IPccErrorReportingService errorReportingService, IDocumentSearchContextRepository documentSearchContextRepository, IDocumentConversionContextRepository documentConversionContextRepository)
        {
            if (creationProperties != null)
            {
                this.creationProperties = creationProperties;
                this.creationPropertiesArePresent = true;
            }
            this.id = viewingSessionId;
            this.serviceLocator = serviceLocator;
            this.viewingSessionPropertiesRepository = viewingSessionPropertiesRepository;
            this.documentFileRepository = documentFileRepository;
            this.applicationConfig = applicationConfig;
            this.groupStateRepository = groupStateRepository;
            this.statisticsRepository = statisticsRepository;
            this.errorReportingService = errorReportingService;
            this.documentRepository = documentRepository;
            this.documentSearchContextRepository = documentSearchContextRepository;
            this.documentConversionContextRepository = documentConversionContextRepository;
        }

        public string Id { get { return this.id; } }
        public string PublicId { get { return this.publicId; } set { this.publicId = value; } }

        /// <summary>
        /// The repository read runs outside the lock, so two threads can both read, but only the
        /// first to take the lock stores its result. When resources are stored in RAM and no
        /// properties came in through the constructor, nothing is loaded and the result is null.
        /// </summary>
        public ViewingSessionProperties GetCreationProperties()
        {
            if (!this.creationPropertiesArePresent)
            {
                if (!this.applicationConfig.ResourcesAreStoredInRam)
                {
                    var _creationProperties = this.viewingSessionPropertiesRepository.Read(this.id);
                    lock (this.mutex)
                    {
                        if (!this.creationPropertiesArePresent)
                        {
                            this.creationProperties = _creationProperties;
                            this.creationPropertiesArePresent = true;
                        }
                    }
                }
            }
            return this.creationProperties;
        }

        /// <summary>
        /// Same lazy pattern as GetCreationProperties: the redirected document is fetched outside
        /// the lock and only the first result is kept, so every caller afterwards sees the same
        /// Document.
        /// </summary>
        public Document GetDocument()
        {
            if (!this.documentIsPresent)
            {
                var _document = this.documentFileRepository.GetRedirectedDocument(this.id);
                lock (this.mutex)
                {
                    if (!this.documentIsPresent)
                    {
                        this.document = _document;
                        this.documentIsPresent = true;
                    }
                }
            }
            return this.document;
        }

        /// <summary>
        /// Comparison wins if either the original or the revised source is uploaded, even when a
        /// plain document is also present; Undefined means nothing has been uploaded yet.
        /// </summary>
        public ViewingSessionType GetSessionType()
        {
            if (this.documentFileRepository.ComparisonSourceDocumentIsUploaded(this.Id, ComparisonSourceDocumentType.Original) ||
                this.documentFileRepository.ComparisonSourceDocumentIsUploaded(this.Id, ComparisonSourceDocumentType.Revised))
            {
                return ViewingSessionType.Comparison;
            }
            else if (this.documentFileRepository.DocumentIsUploaded(this.Id))
            {
                return ViewingSessionType.Viewing;
            }
            else
            {
                return ViewingSessionType.Undefined;
            }
        }

        /// <summary>
        /// SignalProperty on the "creating" signal acts as the guard here, and creation only goes
        /// ahead when it returns true. The work then runs on a new task and this method returns at
        /// once.
        /// </summary>
        public void CreateSearchContextIfNeededAsync()
        {
            var viewingSessionContext = new Document(this.id);
            if (this.groupStateRepository.SignalProperty(viewingSessionContext, ViewingSession.searchContextCreatingSignalName))
            {
                // The log group id and task id are captured on the calling thread so the worker's
                // log task can name its parent.
                var parentGid = NlogExtensions.GetGid();
                var parentTaskId = NlogExtensions.GetTaskId();
                Task task = new Task(() =>
                {
                    // Main action.
                    ApiV1.InitializeGlobalTimers();
                    // Failures are logged and swallowed here, because no caller waits on this
                    // task; the error has already been reported by CreateSearchContext.
                    try
                    {
                        using (var timer = PccHandler.Kernel.Get<IStatisticsTimer>())
                        {
                            timer.Begin("Time|ViewingSession|CreateSearchContextOnThread");

                            logger.BeginTask(NLog.LogLevel.Info, "Requesting Text Search Context On Thread", parentTaskId, 0, null, parentGid);

                            timer.AssociateWithViewingSession(this);
                            this.CreateSearchContext(viewingSessionContext);
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, "Document text search context creation task failed");
                    }
                    logger.EndTask();
                });
                task.Start();
            }
        }

        /// <summary>
        /// Synchronous form of CreateSearchContextIfNeededAsync with the same "creating" guard, but
        /// the exception is rethrown. On that path EndTask is skipped because the throw leaves the
        /// block first.
        /// </summary>
        public void CreateSearchContextIfNeeded()
        {
            var viewingSessionContext = new Document(this.id);
            if (this.groupStateRepository.SignalProperty(viewingSessionContext, ViewingSession.searchContextCreatingSignalName))
            {
                try
                {
                    using (var timer = PccHandler.Kernel.Get<IStatisticsTimer>())
                    {
                        timer.Begin("Time|ViewingSession|CreateSearchContext");

                        var gid = NlogExtensions.GetGid();
                        var taskId = NlogExtensions.GetTaskId();
                        logger.BeginTask(NLog.LogLevel.Info, "Requesting Text Search Context", taskId, 0, null, gid);

                        timer.AssociateWithViewingSession(this);
                        this.CreateSearchContext(viewingSessionContext);
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Document text search context creation task failed");
                    throw;
                }

                logger.EndTask();
            }
        }

        /// <summary>
        /// Builds the search context from the resolved document's file id and the creation
        /// properties, then stores it under the session key. Any failure is reported as a text
        /// error for this session and rethrown to the caller.
        /// </summary>
        private void CreateSearchContext(Document viewingSessionContext)
        {
            try
            {
                var sourceFileDocument = this.GetDocument();
                string documentFileId = this.documentFileRepository.GetDocumentFileId(sourceFileDocument);

                int lifetimeInMinutes = this.GetCreationProperties().minSecondsAvailable;
                // Deadline in milliseconds since the fixed epoch, pushed past now by the internal
                // operation timeout. For example, with a timeout of 30000 the service gets now
                // plus 30 seconds.
                var notBeforeUtc = (long)(DateTime.UtcNow - new DateTime(2013, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds + applicationConfig.InternalOperationTimeout;

                var completeSearchContext = serviceLocator.PccTextService.CreateSearchContext(documentFileId, this.GetCreationProperties(), notBeforeUtc);

                this.documentSearchContextRepository.WriteSearchContext(viewingSessionContext, completeSearchContext);
            }
            catch (Exception ex)
            {
                TaskHelper.ReportTextError(this, ex);
                throw;
            }
        }

        /// <summary>
        /// Starts creation if needed, then makes sure the "created" signal exists before reading
        /// the stored context.
        /// </summary>
        public TextSearchContextResponse GetSearchContext(int timeout)
        {
            var viewingSessionContext = new Document(this.id);
            this.CreateSearchContextIfNeeded();
            // A positive timeout polls for the signal and checks each round whether the session
            // was stopped or errored. Zero or a negative timeout needs the signal to be present
            // already, or it throws.
            if (timeout > 0)
            {
                this.groupStateRepository.WaitForPropertyToSignal(viewingSessionContext, ViewingSession.searchContextCreatedSignalName, timeout, () =>
                {
                    this.viewingSessionPropertiesRepository.ThrowIfViewingSessionIsStoppedOrErrored(this.id);
                });

            }
            else
            {
                if (!this.groupStateRepository.PropertyIsSignaled(viewingSessionContext, ViewingSession.searchContextCreatedSignalName))
                {
                    throw new Exception("The signal file " + ViewingSession.searchContextCreatedSignalName + " does not exist");
                }
            }

            TextSearchContextResponse searchContextResponse = this.documentSearchContextRepository.GetSearchContext(viewingSessionContext);

            return searchContextResponse;
        }

        /// <summary>
        /// Mirrors CreateSearchContextIfNeededAsync with the conversion context's own "creating"
        /// signal, so the two contexts are guarded separately.
        /// </summary>
        public void CreateDocumentConversionContextIfNeededAsync()
        {
            var viewingSessionContext = new Document(this.id);
            if (this.groupStateRepository.SignalProperty(viewingSessionContext, ViewingSession.documentConversionContextCreatingSignalName))
            {
                var parentGid = NlogExtensions.GetGid();
                var parentTaskId = NlogExtensions.GetTaskId();
                Task task = new Task(() =>
                {
                    // Main action.
                    ApiV1.InitializeGlobalTimers();
                    try
                    {
                        using (var timer = PccHandler.Kernel.Get<IStatisticsTimer>())
                        {
                            timer.Begin("Time|ViewingSession|CreateConversionsContextOnThread");

                            logger.BeginTask(NLog.LogLevel.Info, "Requesting Document Conversion Context On Thread", parentTaskId, 0, null, parentGid);

                            timer.AssociateWithViewingSession(this);
                            this.CreateDocumentConversionContext(viewingSessionContext);
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, "Document conversion context creation task failed");
                    }
                    logger.EndTask();
                });
                task.Start();
            }
        }

        /// <summary>
        /// Synchronous form: the "creating" guard lets only one caller build the context, and
        /// failures are logged and rethrown.
        /// </summary>
        public void CreateDocumentConversionContextIfNeeded()
        {
            var viewingSessionContext = new Document(this.id);
            if (this.groupStateRepository.SignalProperty(viewingSessionContext, ViewingSession.documentConversionContextCreatingSignalName))
            {
                try
                {
                    using (var timer = PccHandler.Kernel.Get<IStatisticsTimer>())
                    {
                        timer.Begin("Time|ViewingSession|CreateDocumentConversionContext");

                        var gid = NlogExtensions.GetGid();
                        var taskId = NlogExtensions.GetTaskId();
                        logger.BeginTask(NLog.LogLevel.Info, "Requesting Document Conversion Context", taskId, 0, null, gid);

                        timer.AssociateWithViewingSession(this);
                        this.CreateDocumentConversionContext(viewingSessionContext);
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Document conversion context creation task failed");
                    throw;
                }
                logger.EndTask();
            }
        }

        /// <summary>
        /// Creation properties supply the duration and, for plain viewing, the password and HTML5
        /// time zone. Only the returned context id is written to the repository.
        /// </summary>
        private void CreateDocumentConversionContext(Document viewingSessionContext)
        {
            try
            {
                int durationInMinutes = this.GetCreationProperties().minSecondsAvailable;
                var notBeforeUtc = (long)(DateTime.UtcNow - new DateTime(2013, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds + applicationConfig.InternalOperationTimeout;

                string contextId = string.Empty;
                // A comparison session asks for a comparison context over the original and revised
                // file ids with five output kinds. Any other session type asks for a
                // single-document context with page count and PDF output.
                if (this.GetSessionType() == ViewingSessionType.Comparison)
                {
                    var document = new Document(this.Id);
                    string originalDocumentFileId = this.documentFileRepository.GetComparisonSourceDocumentFileId(document, ComparisonSourceDocumentType.Original);
                    string revisedDocumentFileId = this.documentFileRepository.GetComparisonSourceDocumentFileId(document, ComparisonSourceDocumentType.Revised);

                    contextId = this.serviceLocator.PccDocumentConversionService.CreateDocumentComparisonContext(durationInMinutes, originalDocumentFileId, null, revisedDocumentFileId, null, new string[] { "docx", "pagecount", "pdf", "changecount", "change" }, notBeforeUtc);
                }
                else
                {
                    string documentFileId = this.documentFileRepository.GetDocumentFileId(this.GetDocument());
                    var properties = this.GetCreationProperties();

                    contextId = this.serviceLocator.PccDocumentConversionService.CreateDocumentContext(durationInMinutes, documentFileId, properties.password, properties.render.html5.timeZone, new string[] { "pagecount", "pdf" }, notBeforeUtc);
                }

                var documentConversionContext = new DocumentConversionContext { contextId = contextId };
                this.documentConversionContextRepository.WriteContext(viewingSessionContext, documentConversionContext);
            }
            catch (Exception ex)
            {
                TaskHelper.ReportTextError(this, ex);
                throw;
            }
        }

        /// <summary>
        /// Same start, wait and read sequence as GetSearchContext, using the conversion context's
        /// "created" signal.
        /// </summary>
        public DocumentConversionContext GetDocumentConversionContext(int timeout)
        {
            var viewingSessionContext = new Document(this.id);
            this.CreateDocumentConversionContextIfNeeded();
            if (timeout > 0)
            {
                this.groupStateRepository.WaitForPropertyToSignal(viewingSessionContext, ViewingSession.documentConversionContextCreatedSignalName, timeout, () =>
                {
                    this.viewingSessionPropertiesRepository.ThrowIfViewingSessionIsStoppedOrErrored(this.id);
                });
            }
            else
            {
                if (!this.groupStateRepository.PropertyIsSignaled(viewingSessionContext, ViewingSession.documentConversionContextCreatedSignalName))
                {
                    throw new Exception("The signal file " + ViewingSession.documentConversionContextCreatedSignalName + " does not exist");
                }
            }

            DocumentConversionContext searchContextResponse = this.documentConversionContextRepository.GetContext(viewingSessionContext);

            return searchContextResponse;
        }

        /// <summary>
        /// Relations are reported before the error itself. The public-to-internal id relation is
        /// sent once per instance.
        /// </summary>
        public void ReportError(string errorCode, int relevance)
        {
            if (!this.internalIdRelationReported)
            {
                lock (this.mutex)
                {
                    if (!this.internalIdRelationReported)
                    {
                        this.errorReportingService.ReportRelationOnThread(ResourceType.ViewingSession, this.publicId, "ViewingSessionId", this.id);
                    }
                    this.internalIdRelationReported = true;
                }
            }

            // The document relation is sent once, and only after upload. A redirected document is
            // linked by its own id; otherwise the work file's internal id is linked.
            if (this.documentFileRepository.DocumentIsUploaded(this.id) && !this.documentRelationReported)
            {
                var document = this.documentFileRepository.GetRedirectedDocument(this.id);
                lock (this.mutex)
                {
                    if (!this.documentRelationReported)
                    {
                        if (document.DocumentID != this.id)
                        {
                            this.errorReportingService.ReportRelationOnThread(ResourceType.ViewingSession, this.id, "RedirectedViewingSession", document.DocumentID);
                        }
                        else
                        {
                            var workFileInternalId = this.documentRepository.GetInternalId(document);
                            this.errorReportingService.ReportRelationOnThread(ResourceType.ViewingSession, this.id, "SourceDocumentWorkFile", workFileInternalId);
                        }
                    }
                    this.documentRelationReported = true;
                }
            }

            this.errorReportingService.ReportErrorOnThread(ResourceType.ViewingSession, this.id, relevance, errorCode);
        }

        /// <summary>
        /// Interlocked keeps concurrent additions from being lost.
        /// </summary>
        public void AccumulateEffort(long additionalMillisecondsEffort)
        {
            Interlocked.Add(ref this.totalElapsedMillisecondsEffort, additionalMillisecondsEffort);
        }

        /// <summary>
        /// Returns true only when this call newly set the signal. In RAM mode the local set decides
        /// that on its own.
        /// </summary>
        public bool SetSignal(string signalName)
        {
            lock (this.mutex)
            {
                if (this.signals.Contains(signalName))
                    return false; // Signal was already set

                if (this.applicationConfig.ResourcesAreStoredInRam)
                {
                    this.signals.Add(signalName);
                    return true;
                }
            }

            // Outside RAM mode, the repository's answer is returned, and the name is cached
            // locally either way. Later calls on this instance therefore return false at the local
            // check.
            var document = new Document(this.id);
            var signalWasSet = this.groupStateRepository.SignalProperty(document, signalName);
            lock (this.mutex)
            {
                if (!this.signals.Contains(signalName))
                {
                    this.signals.Add(signalName);
                }
            }

            return signalWasSet;
        }

        /// <summary>
        /// Polls in 50 ms steps until the signal is set or the budget runs out, then throws
        /// TimeoutException. For example, 120 ms gives checks at 120, 70 and 20 remaining, a final
        /// sleep to -30, then the throw. A budget of zero or less throws after the first check
        /// fails.
        /// </summary>
        public void WaitForSignal(string signalName, int timeoutMilliseconds, Action checkForCancel)
        {
            if (this.GetSignalState(signalName))
                return;

            using (var timer = PccHandler.Kernel.Get<IStatisticsTimer>())
            {
                timer.Begin("Time|ViewingSession|DelayForPropertyToSignal");
                while (timeoutMilliseconds > 0)
                {
                    if (this.GetSignalState(signalName))
                        return;

                    if (null != checkForCancel)
                    {
                        checkForCancel();
                    }

                    var TimeSpentSleeping = 50;
                    System.Threading.Thread.Sleep(TimeSpentSleeping);
                    timeoutMilliseconds -= TimeSpentSleeping;
                }

                throw new TimeoutException("Timeout error, waiting for signal '" + signalName + "'");
            }
        }

        /// <summary>
        /// Only positive answers are cached locally. A negative answer outside RAM mode is asked of
        /// the repository again on the next call, so a signal set by another instance is picked up
        /// later.
        /// </summary>
        public bool GetSignalState(string signalName)
        {
            lock (this.mutex)
            {
                bool isSet = this.signals.Contains(signalName);
                if (isSet || this.applicationConfig.ResourcesAreStoredInRam)
                    return isSet;
            }

            var document = new Document(this.id);
            bool signaled = this.groupStateRepository.PropertyIsSignaled(document, signalName);
            if (signaled)
            {
                lock (this.mutex)
                {
                    if (!this.signals.Contains(signalName))
                    {
                        this.signals.Add(signalName);
                    }
                }
            }

            return signaled;
        }

        public bool GetIsExpired()
        {
            return this.GetSignalState(ViewingSession.sessionExpiredSignalName);
        }

        /// <summary>
        /// Sets the expired signal first, then records the expiration time as JSON.
        /// WriteStringIfNull keeps any value already stored. Outside RAM mode the session is then
        /// removed from the in-memory set.
        /// </summary>
        public void ExpireSession(DateTime expirationTime)
        {
            // Only one call to ExpireSession is allowed.
            if (this.GetIsExpired())
                return;

            logger.Info("Expiring session '{0}'", this.id);

            this.SetSignal(ViewingSession.sessionExpiredSignalName);

            var expiredData = new ViewingSession.ExpiredViewingSessionData
            {
                expirationUtcDate = expirationTime.ToString("o", CultureInfo.InvariantCulture),
            };
            var json = Newtonsoft.Json.JsonConvert.SerializeObject(expiredData);

            var document = new Document(this.Id);
            this.groupStateRepository.WriteStringIfNull(document, ViewingSession.sessionExpirationDataName, json);

            if (!this.applicationConfig.ResourcesAreStoredInRam)
            {
                this.viewingSessionPropertiesRepository.RemoveViewingSessionFromRam(this);
            }
        }
        /// <summary>
        /// Round-trip ("o") ISO 8601 text of the expiration time, serialized with Newtonsoft.Json.
        /// </summary>
        public class ExpiredViewingSessionData
        {
            public string expirationUtcDate;
        }

        /// <summary>
        /// Until the document is uploaded the flag stays false and every call tries again.
        /// </summary>
        public bool SourceDocumentExtensionIsKnown()
        {
            if (!this.sourceDocumentExtensionIsPresent)
            {
                this.TryToGetSourceDocumentExtension();
            }
            return this.sourceDocumentExtensionIsPresent;
        }

        /// <summary>
        /// Throws while no document has been uploaded, so check SourceDocumentExtensionIsKnown
        /// first to avoid that.
        /// </summary>
        public string GetSourceDocumentExtension()
        {
            if (!this.sourceDocumentExtensionIsPresent)
            {
                this.TryToGetSourceDocumentExtension();
            }
            if (!this.sourceDocumentExtensionIsPresent)
            {
                throw new Exception("Source document file extension is unknown.");
            }
            return this.sourceDocumentExtension;
        }

        /// <summary>
        /// Accepts 0 through ViewingMaxNumberOfPages inclusive. Pages are created on first request
        /// and then reused.
        /// </summary>
        public ViewingSessionPage GetPage(int zeroBasedPageNumber)
        {
            if (zeroBasedPageNumber < 0 || zeroBasedPageNumber > this.applicationConfig.ViewingMaxNumberOfPages)
            {
                throw new ArgumentOutOfRangeException("zeroBasedPageNumber", zeroBasedPageNumber, string.Format(CultureInfo.InvariantCulture, "The page number cannot be less than zero or greater than {0}.", applicationConfig.ViewingMaxNumberOfPages));
            }

            ViewingSessionPage page = null;
            lock (this.mutex)
            {
                // Pads the list with nulls up to the requested index. For example, with 2 entries
                // a request for page 4 adds 3 nulls, giving 5 slots.
                if (zeroBasedPageNumber >= this.pages.Count)
                {
                    // Expand.
                    this.pages.AddRange(new ViewingSessionPage[zeroBasedPageNumber - this.pages.Count + 1]);
                }

                if (this.pages[zeroBasedPageNumber] == null)
                {
                    // Create a new page.
                    this.pages[zeroBasedPageNumber] = new ViewingSessionPage(this, zeroBasedPageNumber, this.applicationConfig, this.groupStateRepository);
                }

                page = this.pages[zeroBasedPageNumber];
            }

            return page;
        }

        /// <summary>
        /// The upload check runs outside the lock, and the extension is read once under it.
        /// </summary>
        private void TryToGetSourceDocumentExtension()
        {
            if (this.documentFileRepository.DocumentIsUploaded(this.id))
            {
                lock (this.mutex)
                {
                    if (!this.sourceDocumentExtensionIsPresent)
                    {
                        this.sourceDocumentExtension = this.documentFileRepository.ReadFileExtension(this.id);
                        this.sourceDocumentExtensionIsPresent = true;
                    }
                }
            }
        }

        /// <summary>
        /// The signal guard makes this report once per session; later calls, and calls on other
        /// instances once the shared signal is set, do nothing.
        /// </summary>
        internal void ReportFirstPageTime(string targetExtension)
        {
            if (this.SetSignal(ViewingSession.firstPageTimeReportedSignalName))
            {
                // Convert.ToDateTime returns an unspecified kind for text without a zone, and
                // ToUniversalTime then treats it as local time.
                DateTime creationTime = Convert.ToDateTime(this.GetCreationProperties().creationTime, CultureInfo.InvariantCulture).ToUniversalTime();
                TimeSpan timeSpan = DateTime.UtcNow - creationTime;
                if (this.SourceDocumentExtensionIsKnown())
                {
                    string sourceExtension = this.GetSourceDocumentExtension().ToLowerInvariant();
                    // For example, target "PNG" and source "DOCX" give the sample
                    // "Time|PageZero|png|docx" and the timer "Viewing.FirstPageTime.png.docx".
                    this.statisticsRepository.AddSample("Time|PageZero|" + targetExtension.ToLowerInvariant() + "|" + sourceExtension, timeSpan.TotalMilliseconds);
                    if (this.statisticsRepository.SendingIsEnabled) this.statisticsRepository.SendTimer(string.Format("Viewing.FirstPageTime.{0}.{1}", targetExtension.ToLowerInvariant(), sourceExtension), (int)(timeSpan.TotalMilliseconds));
                }
                else
                {
                    this.statisticsRepository.AddSample("Time|PageZero|" + targetExtension.ToLowerInvariant() + "|Unknown", timeSpan.TotalMilliseconds);
                    if (this.statisticsRepository.SendingIsEnabled) this.statisticsRepository.SendTimer(string.Format("Viewing.FirstPageTime.{0}.unknown", targetExtension.ToLowerInvariant()), (int)(timeSpan.TotalMilliseconds));
                }
            }
        }

        /// <summary>
        /// The key comes from the Key property of a symmetric algorithm resolved from the kernel,
        /// Base64-encoded. Racing threads may each resolve one, but only the first stored key is
        /// ever returned.
        /// </summary>
        public string GetSecretKey()
        {
            if (!this.secretyKeyIsPresent)
            {
                byte[] encryptionKey;
                using (var symmetricAlgorithm = PccHandler.Kernel.Get<ISymmetricAlgorithm>())
                {
                    encryptionKey = symmetricAlgorithm.Key;
                }
                var key = Convert.ToBase64String(encryptionKey);
                lock (this.mutex)
                {
                    if (!this.secretyKeyIsPresent)
                    {
                        this.secretKey = key;
                        this.secretyKeyIsPresent = true;
                    }
                }
            }

            return this.secretKey;
        }

        /// <summary>
        /// "enabled" and "disabled" are matched exactly, case included. An empty or other value
        /// falls back to the server-wide setting.
        /// </summary>
        public bool EncryptPageContent
        {
            get
            {
                string pageContentEncryptionSettingUsage = this.GetCreationProperties().pageContentEncryption;

                if (string.IsNullOrEmpty(pageContentEncryptionSettingUsage))
                {
                    return this.applicationConfig.EncryptPageContent; //  Given viewingSession wants to use the global server-config
                }

                switch (pageContentEncryptionSettingUsage)
                {
                    case "enabled":
                        return true;
                    case "disabled":
                        return false;
                    default:
                        return PccHandler.Kernel.Get<IApplicationConfig>().EncryptPageContent; //  Given viewingSession wants to use the global server-config
                }
            }
        }

        string preferredSvgType = "svgb";
        public string PreferredSvgType
        {
            get { return this.preferredSvgType; }
            // Null or empty resets the type to "svgb".
            set { this.preferredSvgType = string.IsNullOrEmpty(value) ? "svgb" : value; }
        }
        public bool HasWatermarks
        {
            get { return this.GetCreationProperties().watermarks.Any(); }
        }
        private WatermarkPropertiesInternal watermarkData = null;
        /// <summary>
        /// maxTimeAlarm is an absolute deadline in milliseconds since the fixed epoch. What remains
        /// of it bounds the repository read, and a deadline already passed throws TimeoutException.
        /// </summary>
        public WatermarkPropertiesInternal GetWatermarkData(Page page, long maxTimeAlarm, Func<int> getPageCount)
        {
            if (!this.GetCreationProperties().watermarks.Any())
                return null;

            var now = DateTime.UtcNow;
            // For example, a deadline 3000 ms after now gives forMilliseconds = 3000.
            var forMilliseconds = (int)(maxTimeAlarm - (long)(now - new DateTime(2013, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds);
            if (forMilliseconds > 0)
            {
                // First use the cached data.
                WatermarkPropertiesInternal wmData = null;
                lock (this.mutex)
                {
                    if (this.watermarkData != null)
                    {
                        wmData = new WatermarkPropertiesInternal(this.watermarkData);
                    }
                }

                // On a cache miss the data is read, and "{{pageCount}}" is filled in before
                // caching, since the count is the same for every page.
                if (wmData == null)
                {
                    wmData = this.viewingSessionPropertiesRepository.ReadInternalWatermarkData(this.Id, forMilliseconds);
                    if (wmData.ContainText("{{pageCount}}"))
                    {
                        int numberOfPages = getPageCount();
                        wmData.ReplaceText("{{pageCount}}", numberOfPages.ToString());
                    }
                }

                // The cache stores a copy with the page count filled in but without the page
                // number, so each page substitutes its own. Only the first thread to get here
                // fills it.
                lock (this.mutex)
                {
                    if (this.watermarkData == null)
                    {
                        this.watermarkData = new WatermarkPropertiesInternal(wmData);
                    }
                }

                // Complete the watermark data with real values
                if (wmData.ContainText("{{pageNumber}}"))
                    wmData.ReplaceText("{{pageNumber}}", (page.ZeroBasedPageNumber + 1).ToString());

                // The returned object is per call: a copy of the cache, or the freshly read data,
                // with the 1-based page number filled in.
                return wmData;
            }
            else
            {
                throw new TimeoutException("Waiting for Watermark data availability has exceeded time limit for ViewingSessionId " + this.Id);
            }
        }

        /// <summary>
        /// A missing feature counts as disabled.
        /// </summary>
        public bool IsFeatureFlagEnabled(string featureName)
        {
            return this.GetCreationProperties()._features.ContainsKey(featureName) && this.GetCreationProperties()._features[featureName];
        }

        public void SetPageRequested(int pageNumber) { this.requestedPages.Add(pageNumber); }
        /// <summary>
        /// Takes items out until the first match, drops that one occurrence and puts the rest back.
        /// When nothing matches, every item is put back. Locking on the bag makes concurrent unsets
        /// run one at a time.
        /// </summary>
        public void UnsetPageRequested(int pageNumber)
        {
            lock (this.requestedPages)
            {
                var taken = new List<int>();
                int item;
                while (this.requestedPages.TryTake(out item) && item != pageNumber)
                    taken.Add(item);
                foreach (var t in taken)
                    this.requestedPages.Add(t);
            }
        }
        /// <summary>
        /// The bag allows duplicates, so a page set twice stays requested until it has been unset
        /// twice.
        /// </summary>
        public bool HasPageBeenRequested(int pageNumber) { return this.requestedPages.Contains(pageNumber); }

        public RestrictionProperties GetRestrictionProperties()
        {
            return this.GetCreationProperties()._restrictions;
        }


        /// <summary>
        /// Creation time without a zone is read as UTC. The int cast limits the result to about
        /// 24.8 days.
        /// </summary>
        public int GetLifeTimeMilliseconds()
        {
            var creationTime = DateTime.Parse(GetCreationProperties().creationTime, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);        
            return (int)(DateTime.UtcNow.Subtract(creationTime).TotalMilliseconds);
        }

        /// <summary>
        /// With delay restrictions on, this is 10 seconds minus the session's age, floored at zero.
        /// For example, an age of 3500 ms leaves 6500 ms, and 12000 ms leaves 0.
        /// </summary>
        public int GetDelayRemainingMilliseconds()
        {
            var restrictions = GetRestrictionProperties();
            if (restrictions != null && restrictions.delayEnabled)
            {
                                
                return Math.Max(0, 10000 - GetLifeTimeMilliseconds());
            }
                
            return 0;            
        }

        /// <summary>
        /// Guards the signal set, the page list and every lazily cached field below.
        /// </summary>
        private readonly object mutex = new object();
        private readonly HashSet<string> signals = new HashSet<string>();
        private readonly ConcurrentBag<int> requestedPages = new ConcurrentBag<int>();
        private readonly List<ViewingSessionPage> pages = new List<ViewingSessionPage>(5);

        private string id;
        private string publicId;
        private bool secretyKeyIsPresent;
        private string secretKey;
        private bool creationPropertiesArePresent;
        private ViewingSessionProperties creationProperties;
        private bool documentIsPresent;
        private Document document;
        private bool sourceDocumentExtensionIsPresent;
        private string sourceDocumentExtension;
        private bool internalIdRelationReported;
        private bool documentRelationReported;
        /// <summary>
        /// Updated only through Interlocked in AccumulateEffort.
        /// </summary>
        private long totalElapsedMillisecondsEffort;
    }
}
