/*
 * Stores source documents in the work-file service and finds them again through work-file IDs held
 * in group state. StoreDocument uploads a stream and hands the new ID and the service-chosen
 * extension back to the caller without recording them. The read, update and local-contents methods
 * look the ID up with groupStateRepository.ReadString, under a fixed key for the main document or
 * a key prefixed with the comparison source type. Several operations run inside a statistics
 * timer, and the expiry sent to the service is built from configuration plus a fixed 15 minutes.
 */
using Ninject;
using NLog;
using MiveNia;
using Service.Domain;
using System;
using System.IO;

internal class WorkfileDocumentRepository : IDocumentRepository 
{
    private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

    private readonly IApplicationConfig applicationConfig;
    private readonly IPccWorkFileService workFileService;
    private readonly IGroupStateRepository groupStateRepository;

    /// <summary>
    /// Group-state key under which the main source document's work-file ID is read.
    /// </summary>
    private const string sourceDocumentWorkFileIdGroupName = "SourceDocumentWorkFileId";
    /// <summary>
    /// Prefixes the key with the enum value's name, so a type named X reads its ID under
    /// "XSourceDocumentWorkFileId" and stays apart from the main document's key.
    /// </summary>
    private string GetSourceDocumentWorkFileIdGroupName(ComparisonSourceDocumentType documentType) {
        return documentType.ToString() + sourceDocumentWorkFileIdGroupName;
    }

    public WorkfileDocumentRepository(IApplicationConfig applicationConfig, IPccWorkFileService workFileService, IGroupStateRepository groupStateRepository)
    {
        this.applicationConfig = applicationConfig;
        this.workFileService = workFileService;
        this.groupStateRepository = groupStateRepository;
    }

    public IStreamedHttpResponse OpenDocumentForReading(Document redirectedDocument)
    {
        // Passing a null range delegates to the partial-read path, so both reads share one timer
        // and one lookup.
        return OpenDocumentForPartialReading(redirectedDocument, null);
    }

    public IStreamedHttpResponse OpenDocumentForPartialReading(Document redirectedDocument, string range = null)
    { 
        // The timer is disposed when the block exits, including on return or exception, which ends
        // the measurement.
        using (IStatisticsTimer timer = PccHandler.Kernel.Get<IStatisticsTimer>())
        {
            timer.Begin("Time|SourceDocument|OpenForReading");

            string workFileId = groupStateRepository.ReadString(redirectedDocument, sourceDocumentWorkFileIdGroupName, 0);

            logger.Trace("Reading document '{0}' from WorkFile Service with file ID '{1}'", redirectedDocument.DocumentID, workFileId);

            string fileExtension;
            // The range is passed through unchanged, and the file extension reported by the
            // service is discarded.
            var result = workFileService.GetPartialWorkFile(workFileId, ApiV1.DocumentAcquisitionTimeoutAlarm, range, out fileExtension);
            return result;
        }
    }

    public IStreamedHttpResponse OpenComparisonSourceDocumentForReading(Document document, ComparisonSourceDocumentType sourceDocumentType)
    {
        using (IStatisticsTimer timer = PccHandler.Kernel.Get<IStatisticsTimer>())
        {
            timer.Begin("Time|SourceDocument|OpenForReading");

            string key = GetSourceDocumentWorkFileIdGroupName(sourceDocumentType);

            string workFileId = groupStateRepository.ReadString(document, key, 0);

            logger.Trace("Reading document '{0}' from WorkFile Service with file ID '{1}'", document.DocumentID, workFileId);

            string fileExtension;
            // Unlike the main document, comparison sources are always fetched whole, through
            // GetWorkFile.
            var result = workFileService.GetWorkFile(workFileId, ApiV1.DocumentAcquisitionTimeoutAlarm, out fileExtension);

            return result;
        }
    }

    /// <summary>
    /// Always throws; callers must use the overload that takes server caching and an extension.
    /// </summary>
    public void StoreDocument(Document redirectedDocument, Stream stream) 
    {
        throw new NotImplementedException("use StoreDocument(Document, Stream, string)");
    }

    /// <summary>
    /// Uploads the stream and, on success, sets workFileId and replaces extension with the values
    /// the service returns; the caller is responsible for keeping the ID where the read methods
    /// look it up.
    /// </summary>
    public void StoreDocument(Document redirectedDocument, Stream stream, string serverCaching, ref string extension, out string workFileId)
    {
        using (IStatisticsTimer timer = PccHandler.Kernel.Get<IStatisticsTimer>())
        {
            timer.Begin("Time|SourceDocument|Store");

            logger.Trace("Storing document '{0}' to WorkFile Service", redirectedDocument.DocumentID);

            // Lifetime in seconds is cache period plus viewing-session timeout plus 900, e.g. 3600
            // + 1200 + 900 = 5700. The same sum appears in both local-contents methods and in
            // ExtendExpiration.
            int absoluteExpirationSeconds = applicationConfig.CacheExpirationPeriodSeconds + applicationConfig.ViewingSessionTimeoutSeconds + 15 * 60;

            // Set first so the out value is empty unless the upload succeeds.
            workFileId = string.Empty;
            var response = workFileService.CreateWorkFile(extension, stream, serverCaching, ApiV1.DocumentAcquisitionTimeoutAlarm, absoluteExpirationSeconds);
            if (response.IsSuccessStatusCode)
            {
                var createWorkFileResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<WorkFileServiceCreateWorkFileResponse>(response.Body);
                workFileId = createWorkFileResponse.fileId;
                // The extension passed in by ref is replaced with the one the service stored.
                extension = createWorkFileResponse.fileExtension;

                logger.Trace("Stored document '{0}' in WorkFile Service, fileId='{1}', extension={2}", redirectedDocument.DocumentID, workFileId, extension);
                response.EnsureSuccessStatusCode();
            }
            else
            {
                switch (response.StatusCode)
                {
                    case 400:
                        // Translate bad request (must be bad extension)
                        if (string.IsNullOrEmpty(extension))
                        {
                            // A 400 turns into an ArgumentException only when no extension was
                            // supplied; a 400 with an extension falls through to
                            // EnsureSuccessStatusCode.
                            throw new ArgumentException("Invalid extension, '" + extension + "'", "sourceDocumentFileExtension");
                        }
                        break;

                    case 422:
                    case 580:
                        // A 422 or 580 becomes an EndUserException only when its body deserializes
                        // to an error with an errorCode; otherwise it is left to
                        // EnsureSuccessStatusCode.
                        if (!string.IsNullOrEmpty(response.Body))
                        {
                            var createWorkFileErrorResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<WorkFileServiceCreateWorkFileErrorResponse>(response.Body);
                            if (createWorkFileErrorResponse != null && createWorkFileErrorResponse.errorCode != null)
                            {
                                throw new EndUserException(response.StatusCode, createWorkFileErrorResponse.errorCode);
                            }
                        }
                        break;
                }

                // Handles every failure status not translated above.
                response.EnsureSuccessStatusCode();
            }
        }
    }

    /// <summary>
    /// Refreshes the lifetime of the stored file through ExtendExpiration; the stream argument is
    /// not sent to the service.
    /// </summary>
    public void UpdateDocument(Document redirectedDocument, Stream stream = null)
    {
        using (IStatisticsTimer timer = PccHandler.Kernel.Get<IStatisticsTimer>())
        {
            timer.Begin("Time|SourceDocument|Update");

            string workFileId = groupStateRepository.ReadString(redirectedDocument, sourceDocumentWorkFileIdGroupName, 0);

            logger.Trace("Updating document '{0}' in WorkFile Service with file ID '{1}'", redirectedDocument.DocumentID, workFileId);

            ExtendExpiration(workFileId, ApiV1.DocumentAcquisitionTimeoutAlarm);
        }
    }

    public string GetInfo(string internalId)
    {
        // Uses the interactive timeout rather than the acquisition timeout that the read and store
        // calls use.
        return workFileService.GetWorkFileInfo(internalId, ApiV1.DocumentInteractiveTimeoutAlarm);
    }

    /// <summary>
    /// Asks the service to expose the file's contents locally for the configured lifetime and
    /// copies the returned primary path and item list into the domain types.
    /// </summary>
    public LocalContentsReference MakeLocalContentsAvailable(Document redirectedDocument) 
    {
        string workFileId = groupStateRepository.ReadString(redirectedDocument, sourceDocumentWorkFileIdGroupName, 0);

        logger.Trace("Making source document '{0}' available from WorkFile Service with file ID '{1}'", redirectedDocument.DocumentID, workFileId);

        int absoluteExpirationSeconds = applicationConfig.CacheExpirationPeriodSeconds + applicationConfig.ViewingSessionTimeoutSeconds + 15 * 60;

        var response = Newtonsoft.Json.JsonConvert.DeserializeObject<WorkFileServiceMakeWorkFileContentsAvailableResponse>(
            workFileService.MakeWorkFileContentsAvailable(workFileId, absoluteExpirationSeconds, ApiV1.DocumentInteractiveTimeoutAlarm));

        return new LocalContentsReference() 
        {
            primaryPath = response.data.primaryPath,
            items = response.data.items.ConvertAll(x => new LocalContentsItemReference() 
            { 
                localPath = x.localPath, 
                path = x.path, 
                fileExtension = x.fileExtension, 
                fileId = x.fileId 
            })
        };
    }

    /// <summary>
    /// Same as MakeLocalContentsAvailable, except that the work-file ID is read under the key for
    /// the given comparison source type.
    /// </summary>
    public LocalContentsReference MakeLocalComparisonSourceContentsAvailable(Document redirectedDocument, ComparisonSourceDocumentType sourceDocumentType) 
    {
        string key = GetSourceDocumentWorkFileIdGroupName(sourceDocumentType);

        string workFileId = groupStateRepository.ReadString(redirectedDocument, key, 0);

        logger.Trace("Making comparison source document '{0}' available from WorkFile Service with file ID '{1}'", redirectedDocument.DocumentID, workFileId);

        int absoluteExpirationSeconds = applicationConfig.CacheExpirationPeriodSeconds + applicationConfig.ViewingSessionTimeoutSeconds + 15 * 60;

        var response = Newtonsoft.Json.JsonConvert.DeserializeObject<WorkFileServiceMakeWorkFileContentsAvailableResponse>(
            workFileService.MakeWorkFileContentsAvailable(workFileId, absoluteExpirationSeconds, ApiV1.DocumentInteractiveTimeoutAlarm));

        return new LocalContentsReference()
        {
            primaryPath = response.data.primaryPath,
            items = response.data.items.ConvertAll(x => new LocalContentsItemReference()
            {
                localPath = x.localPath,
                path = x.path,
                fileExtension = x.fileExtension,
                fileId = x.fileId
            })
        };
    }

    /// <summary>
    /// Pushes the file's expiry forward by the same configured lifetime used when storing it;
    /// stopTime is passed to the service unchanged.
    /// </summary>
    private void ExtendExpiration(string workFileId, long stopTime) 
    {
        logger.Trace("Updating file ID '{0}' in WorkFile Service", workFileId);

        int absoluteExpirationSeconds = applicationConfig.CacheExpirationPeriodSeconds + applicationConfig.ViewingSessionTimeoutSeconds + 15 * 60;

        workFileService.ExtendWorkFile(workFileId, absoluteExpirationSeconds, stopTime);
    }

    public bool DeleteDocument(Document redirectedDocument)
    {
        // The WorkFile service handles deletion automatically due to time-based expiration logic.
        return true;
    }

    /// <summary>
    /// Returns the work-file ID recorded in group state, without any call to the work-file service.
    /// </summary>
    public string GetInternalId(Document redirectedDocument)
    { 
        using (IStatisticsTimer timer = PccHandler.Kernel.Get<IStatisticsTimer>())
        {
            timer.Begin("Time|SourceDocument|GetInternalId");

            string workFileId = groupStateRepository.ReadString(redirectedDocument, sourceDocumentWorkFileIdGroupName, 0);

            logger.Trace("Getting document '{0}' work file ID '{1}'", redirectedDocument.DocumentID, workFileId);

            return workFileId;
        }
    }

    /// <summary>
    /// Returns the recorded work-file ID for one comparison source, read under that type's key.
    /// </summary>
    public string GetInternalComparisonSourceId(Document redirectedDocument, ComparisonSourceDocumentType sourceDocumentType)
    {
        using (IStatisticsTimer timer = PccHandler.Kernel.Get<IStatisticsTimer>())
        {
            timer.Begin("Time|SourceDocument|GetInternalComparisonSourceId");

            string key = GetSourceDocumentWorkFileIdGroupName(sourceDocumentType);

            string workFileId = groupStateRepository.ReadString(redirectedDocument, key, 0);

            logger.Trace("Getting comparison source document '{0}' work file ID '{1}'", redirectedDocument.DocumentID, workFileId);

            return workFileId;
        }
    }

}
