/*
 * Declares the storage contracts that handlers fetch from the kernel: viewing session state,
 * uploaded document files, markup burners, instance heartbeats, and historical log and task
 * records. It also holds small data classes for document matches, abort reasons and attachments.
 * HttpPostPiiDetector and PccHandler use the session lookup, the uploaded check and the stopped
 * and errored checks.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using MiveNia;
using Service.Domain;

namespace ServiceHost.HttpHandlers.MiveNia
{
    /// <summary>
    /// Creates, reads, stops, errors and deletes viewing sessions. PccHandler calls the ThrowIf
    /// methods inside a try block and turns a resulting EndUserException into the error reply.
    /// </summary>
    interface IViewingSessionPropertiesRepository
    {
        ViewingSession CreateViewingSession(ViewingSessionProperties viewingSessionProperties, String idPrefix);
        ViewingSession GetViewingSession(String viewingSessionId);
        ViewingSession GetViewingSessionFromPublicId(String publicViewingSessionId);
        ViewingSession GetViewingSessionFromPublicIdV2(String publicViewingSessionId);
        ViewingSessionProperties Read(String viewingSessionId);
        void StopViewingSession(String viewingSessionId, DocumentAbortedNotificationParameters abortParameters);
        void ThrowIfViewingSessionIsStopped(String viewingSessionId);
        void ErrorViewingSession(String viewingSessionId, DocumentAbortedNotificationParameters abortParameters);
        /// <summary>
        /// Takes the parameters already fetched by GetDocumentAbortedNotificationParameters. This
        /// lets PccHandler.ShouldThrowSessionError, which by default treats any non-null parameters
        /// as errored, decide before the call.
        /// </summary>
        void ThrowIfViewingSessionIsErrored(String viewingSessionId, DocumentAbortedNotificationParameters abortProperties);
        void ThrowIfViewingSessionIsStoppedOrErrored(String viewingSessionId);
        DocumentAbortedNotificationParameters GetDocumentAbortedNotificationParameters(String viewingSessionId);
        /// <summary>
        /// Both take a cutoff time; the first returns whole sessions, the second only ids.
        /// </summary>
        IEnumerable<ViewingSession> GetOldViewingSessions(DateTime cutoffTime);
        IEnumerable<String> GetOldExpiredViewingSessions(DateTime cutoffTime);
        void DeleteViewingSessionAndDocument(String viewingSessionId);
        void DeleteDocumentContents(String viewingSessionId);
        void RemoveViewingSessionFromRam(ViewingSession viewingSession);
        void WriteInternalWatermarkData(String viewingSessionId, WatermarkPropertiesInternal watermarkData);
        WatermarkPropertiesInternal ReadInternalWatermarkData(String viewingSessionId, int timeoutMilliseconds);
    }

    /// <summary>
    /// Files are keyed by document id. Write and Associate take the source extension by ref, so the
    /// caller's value may come back changed.
    /// </summary>
    interface IDocumentFileRepository
    {
        string ReadFileExtension(string documentId);
        string ReadComparisonSourceFileExtension(string documentId, ComparisonSourceDocumentType sourceDocumentType);
        void Write(ViewingSession viewingSession, Stream stream, ref string sourceDocumentFileExtension);
        /// <summary>
        /// Comparison sources are kept apart by ComparisonSourceDocumentType, and the caller hands
        /// in a callback that takes one string.
        /// </summary>
        void WriteComparisonSourceDocument(ViewingSession viewingSession, Stream stream, ComparisonSourceDocumentType sourceDocumentType, Action<string> sourceDocumentFormatValidator);
        void Associate(ViewingSession viewingSession, string workFileId, ref string sourceDocumentFileExtension);
        void AssociateComparisonSourceDocument(ViewingSession viewingSession, string workFileId, ComparisonSourceDocumentType sourceDocumentType, Action<string> sourceDocumentFormatValidator);
        void WaitForComparisonSourceDocumentToBeUploaded(string documentId, ComparisonSourceDocumentType sourceDocumentType, int documentAcquisitionTimeout);
        void WaitForAnySourceDocumentToBeUploaded(string documentId, int documentAcquisitionTimeout);
        bool DocumentIsUploaded(string documentId);
        bool ComparisonSourceDocumentIsUploaded(string documentId, ComparisonSourceDocumentType sourceDocumentType);
        Document GetRedirectedDocument(string notRedirectedDocumentId);
        /// <summary>
        /// maxTimeAlarm is a long, like the ApiV1.DocumentInteractiveTimeoutAlarm value that
        /// HttpPostPiiDetector passes on to the text service.
        /// </summary>
        string MakeSourceDocumentAvailable(Document redirectedDocument, long maxTimeAlarm);
        LocalContentsReference MakeSourceDocumentContentsAvailable(Document redirectedDocument, long maxTimeAlarm);
        string MakeComparisonSourceDocumentAvailable(Document redirectedDocument, ComparisonSourceDocumentType sourceDocumentType, long maxTimeAlarm);
        IEnumerable<string> GetOldUnexpiredDocuments(DateTime cutoffTime);
        void ExpireDocument(string documentId, DateTime expirationTime);
        bool DocumentIsExpired(string documentId);
        bool DocumentExpiredBefore(string documentId, string cutoffTimeString);
        bool DeleteDocument(Document document);
        string GetDocumentFileId(Document document);
        string GetComparisonSourceDocumentFileId(Document document, ComparisonSourceDocumentType sourceDocumentType);
    }

    interface IMarkupBurnerRepository
    {
        void AddMarkupBurner(String viewingSessionId, String processId);
        bool MarkupBurnerExists(String viewingSessionId, String processId);
        String Read(String viewingSessionId, String processId);
        void Write(String viewingSessionId, String processId);
    }

    interface IMarkupBurnerService
    {
        MarkupBurner CreateMarkupBurner(ViewingSession viewingSession, string contentType, Stream stream, string[] removeFormFields, RedactionServiceRedactionOptions redactionOptions);
        MarkupBurner GetMarkupBurner(ViewingSession viewingSession, string processId);
        Stream GetBurnedDocument(ViewingSession viewingSession, string processId, string contentDispositionFilename, out string extension);
    }

    interface IPccisInfoRepository
    {
        void WriteHeartbeat(PccisInstanceInfoInternal instanceInfo);
        IEnumerable<PccisInstanceInfoInternal> Read();
    }

    /// <summary>
    /// Both history stores add items, delete those older than a threshold and read the items of a
    /// time window as a read-only collection.
    /// </summary>
    public interface IHistoricalLogItemRepository
    {
        void Add(HistoricalLogItem logItem);
        void DeleteOldLogItems(DateTime threshold);
        ReadOnlyCollection<HistoricalLogItem> ReadLogItems(DateTime startTime, DateTime endTime);
    }

    public interface IHistoricalTaskRepository
    {
        void Add(HistoricalTask item);
        void DeleteOldItems(DateTime threshold);
        ReadOnlyCollection<HistoricalTask> ReadItems(DateTime startTime, DateTime endTime);
    }

    // One entry of the global list of documents already uploaded with the same contents (DocumentFileRepository.FindDocumentMatch).
    class DocumentFileMatch
    {
        public string documentID { get; set; }
        public string password { get; set; }
    }

    // Why a viewing session was stopped or errored; posted by the client (SessionStopped/SessionErrored) or set by the server.
    public class DocumentAbortedNotificationParameters
    {
        /// <summary>
        /// Defaults to 480, the service's end-user error status in HttpStatusCodeExtension, so
        /// parameters built without a status carry that value.
        /// </summary>
        public int httpStatus { get; set; } = 480;
        public int drarivanErrorNumber { get; set; }
        public string endUserMessage { get; set; }
        public string serverLogMessage { get; set; }
        public string errorCode { get; set; }

        public bool IsErrorSet(string errorCode)
        {
            // This is an exact, case-sensitive comparison; a null errorCode matches only a null
            // argument.
            return this.errorCode == errorCode;
        }
    }

    // One child viewing session of a container document (email, PDF portfolio).
    public class Attachment
    {
        public string displayName { get; set; }
        public string viewingSessionId { get; set; }
    }
}
