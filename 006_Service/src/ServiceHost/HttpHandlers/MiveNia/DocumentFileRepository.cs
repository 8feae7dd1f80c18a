/*
 * Keeps each viewing session's source document and its comparison sources in shared group state.
 * It stores an uploaded stream or links an existing work file, records the extension and work file
 * id, then signals an uploaded flag that waiters block on. On upload, FindDocumentMatch consults a
 * candidate list keyed by work file id and extension and may redirect the session to an earlier
 * session's outputs. The Make...Available methods wait for upload, let one caller per document
 * fetch local contents while others wait for a downloaded flag, then read the stored local path.
 * Usage and expiry records hold round-trip UTC strings compared as text.
 */
using Service.Domain;
using Newtonsoft.Json;
using System.IO;
using NLog;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MiveNia;


namespace ServiceHost.HttpHandlers.MiveNia
{
internal class DocumentFileRepository : IDocumentFileRepository
{
    #region Declares
    /// <summary>
    /// Each name is a group key stored under a document in GroupStateRepository; comparison
    /// variants prefix it with the source type through GetDocumentComparisonGroupName.
    /// </summary>
    const string documentUploadedGroupName = "DocumentUploaded";
    const string fileExtensionGroupName = "FileExtension";
    /// <summary>
    /// Not a per-document group: FindDocumentMatch uses it as the prefix of a global key built from
    /// a work file id and an extension.
    /// </summary>
    const string documentMatchCandidatesGroupName = "DocumentMatchCandidates_";
    const string sourceDocumentFileRedirectionGroupName = "SourceDocumentFileRedirection";
    const string documentDownloadedGroupName = "DocumentDownloaded";
    const string documentDownloadingGroupName = "DocumentDownloading";
    const string documentUsageGroupName = "DocumentUsage";
    const string documentExpiredGroupName = "DocumentExpired";
    const string documentWorkFileIdGroupName = "SourceDocumentWorkFileId";
    const string sourceDocumentLocalContentsGroupName = "SourceDocumentLocalContents";

    static NLog.Logger logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Prefixes the enum name, so Original with "DocumentUploaded" gives
    /// "OriginalDocumentUploaded"; the original and revised sources of one session thus get
    /// separate flags and values.
    /// </summary>
    private static string GetDocumentComparisonGroupName(string groupName, ComparisonSourceDocumentType documentType)
    {
      return documentType.ToString() + groupName;
    }

    readonly IServiceLocator serviceLocator;
    readonly IRunningInstanceStateRepository runningInstanceStateRepository;
    readonly IViewingSessionPropertiesRepository viewingSessionPropertiesRepository;
    readonly IApplicationConfig applicationConfig;
    readonly IDocumentRepository documentRepository;

    readonly string tempFolder;
    #endregion Declares

    #region Public Methods
    public DocumentFileRepository(IServiceLocator serviceLocator, IViewingSessionPropertiesRepository viewingSessionPropertiesRepository, IRunningInstanceStateRepository runningInstanceStateRepository, IApplicationConfig applicationConfig, IDocumentRepository documentRepository)
    {
      this.serviceLocator = serviceLocator;
      this.runningInstanceStateRepository = runningInstanceStateRepository;
      this.viewingSessionPropertiesRepository = viewingSessionPropertiesRepository;
      this.applicationConfig = applicationConfig;
      this.documentRepository = documentRepository;
      // Each repository instance gets its own GUID subfolder under the working temp folder, and
      // GetDocumentFolder and DeleteDocument resolve document folders only beneath it.
      this.tempFolder = Path.Combine(applicationConfig.WorkingTempFolder, Guid.NewGuid().ToString("D")); //server-client
    }

    /// <summary>
    /// The extension is written once, by Write or Associate through WriteStringIfNull, so this
    /// reads the first value recorded for the session.
    /// </summary>
    public string ReadFileExtension(string documentId)
    {
      Document document = new Document(documentId);
       
      return serviceLocator.GroupStateRepository.ReadString(document, fileExtensionGroupName);
    }

    public string ReadComparisonSourceFileExtension(string documentId, ComparisonSourceDocumentType sourceDocumentType)
    {
      Document document = new Document(documentId);
      return serviceLocator.GroupStateRepository.ReadString(document, GetDocumentComparisonGroupName(fileExtensionGroupName, sourceDocumentType));
    }

    /// <summary>
    /// The uploaded flag guards the store: if the session is already marked uploaded, the stream is
    /// ignored and sourceDocumentFileExtension keeps the value passed in. The flag is set only
    /// after the file, the extension and either a redirection or a work file id are recorded, so
    /// waiters woken by it see those values. If storing throws, the flag stays unset.
    /// </summary>
    public void Write(ViewingSession viewingSession, Stream stream, ref string sourceDocumentFileExtension)
    {
      Document document = new Document(viewingSession.Id);
       
      if (!serviceLocator.GroupStateRepository.PropertyIsSignaled(document, documentUploadedGroupName))
        {
            StoreOrRedirectDocumentFile(viewingSession, stream, ref sourceDocumentFileExtension);

            serviceLocator.GroupStateRepository.SignalProperty(document, documentUploadedGroupName);
        }
    }

    /// <summary>
    /// Same guard as Write, but under the type-prefixed flag; the validator runs inside
    /// StoreComparisonDocumentFile after the store, so a throwing validator leaves the flag unset.
    /// </summary>
    public void WriteComparisonSourceDocument(ViewingSession viewingSession, Stream stream, ComparisonSourceDocumentType sourceDocumentType, Action<string> sourceDocumentFormatValidator)
    {
      Document document = new Document(viewingSession.Id);

      if (!serviceLocator.GroupStateRepository.PropertyIsSignaled(document, GetDocumentComparisonGroupName(documentUploadedGroupName, sourceDocumentType)))
      {
        StoreComparisonDocumentFile(viewingSession, stream, sourceDocumentType, sourceDocumentFormatValidator);

        serviceLocator.GroupStateRepository.SignalProperty(document, GetDocumentComparisonGroupName(documentUploadedGroupName, sourceDocumentType));
      }
    }

    /// <summary>
    /// Links a session to an existing work file instead of a streamed upload. Single throws when no
    /// item, or more than one item, matches the primary path. Unlike Write, no uploaded-flag check
    /// comes first, and the flag is signaled at the end in every successful call.
    /// </summary>
    public void Associate(ViewingSession viewingSession, string workFileId, ref string sourceDocumentFileExtension)
    {
      Document document =new Document(viewingSession.Id);

      string groupContents = documentRepository.GetInfo(workFileId);

      WorkFileServiceGetWorkFileInfoResponse workFileInfo = JsonConvert.DeserializeObject<WorkFileServiceGetWorkFileInfoResponse>(groupContents);

      var primaryData = workFileInfo.data.items.Single(x => x.path == workFileInfo.data.primaryPath);
      sourceDocumentFileExtension = primaryData.fileExtension;

      // WriteStringIfNull keeps the first extension recorded, so a repeat call leaves the stored
      // value unchanged even though the ref argument is updated.
      serviceLocator.GroupStateRepository.WriteStringIfNull(document, fileExtensionGroupName, sourceDocumentFileExtension);

      // When a cached duplicate is found, the session gets a redirection entry in place of its own
      // work file id.
      if (!FindDocumentMatch(viewingSession, workFileId, sourceDocumentFileExtension))
        serviceLocator.GroupStateRepository.WriteStringIfNull(document, documentWorkFileIdGroupName, workFileId);

      serviceLocator.GroupStateRepository.SignalProperty(document, documentUploadedGroupName);
    }

    /// <summary>
    /// Comparison counterpart of Associate, with no duplicate matching; the validator runs before
    /// anything is written, so a throw leaves no extension, id or flag for that source type.
    /// </summary>
    public void AssociateComparisonSourceDocument(ViewingSession viewingSession, string workFileId, ComparisonSourceDocumentType sourceDocumentType, Action<string> sourceDocumentFormatValidator)
    {
      Document document = new Document(viewingSession.Id);

      string groupContents = documentRepository.GetInfo(workFileId);

      WorkFileServiceGetWorkFileInfoResponse workFileInfo = JsonConvert.DeserializeObject<WorkFileServiceGetWorkFileInfoResponse>(groupContents);

      var primaryData = workFileInfo.data.items.Single(x => x.path == workFileInfo.data.primaryPath);
      string sourceDocumentFileExtension = primaryData.fileExtension;

      if(sourceDocumentFormatValidator != null)
      {
        sourceDocumentFormatValidator.Invoke(sourceDocumentFileExtension);
      }

      serviceLocator.GroupStateRepository.WriteStringIfNull(document, GetDocumentComparisonGroupName(fileExtensionGroupName, sourceDocumentType), sourceDocumentFileExtension);
      serviceLocator.GroupStateRepository.WriteStringIfNull(document, GetDocumentComparisonGroupName(documentWorkFileIdGroupName, sourceDocumentType), workFileId);

      serviceLocator.GroupStateRepository.SignalProperty(document, GetDocumentComparisonGroupName(documentUploadedGroupName, sourceDocumentType));
    }

    public void WaitForDocumentToBeUploaded(string documentId, int documentAcquisitionTimeout)
    {
      Document document = new Document(documentId);

      // The callback lets the wait end early by throwing when the session is stopped or errored,
      // instead of running out the whole timeout.
      serviceLocator.GroupStateRepository.WaitForPropertyToSignal(document, documentUploadedGroupName, documentAcquisitionTimeout, () => viewingSessionPropertiesRepository.ThrowIfViewingSessionIsStoppedOrErrored(document.DocumentID));
    }

    public void WaitForComparisonSourceDocumentToBeUploaded(string documentId, ComparisonSourceDocumentType sourceDocumentType, int documentAcquisitionTimeout)
    {
      Document document = new Document(documentId);

      serviceLocator.GroupStateRepository.WaitForPropertyToSignal(document, GetDocumentComparisonGroupName(documentUploadedGroupName, sourceDocumentType), documentAcquisitionTimeout, () => viewingSessionPropertiesRepository.ThrowIfViewingSessionIsStoppedOrErrored(document.DocumentID));
    }

    public void WaitForAnySourceDocumentToBeUploaded(string documentId, int documentAcquisitionTimeout)
    {
      // These are the plain upload flag and the Original and Revised comparison flags; whichever
      // signals first ends the wait.
      string[] groupNames = { documentUploadedGroupName, GetDocumentComparisonGroupName(documentUploadedGroupName, ComparisonSourceDocumentType.Original), GetDocumentComparisonGroupName(documentUploadedGroupName, ComparisonSourceDocumentType.Revised) };

      Document document = new Document(documentId);

      serviceLocator.GroupStateRepository.WaitForAnyPropertyToSignal(document, groupNames, documentAcquisitionTimeout, () => viewingSessionPropertiesRepository.ThrowIfViewingSessionIsStoppedOrErrored(document.DocumentID));
    }

    /// <summary>
    /// Non-blocking check of the flag that Write and Associate set; the comparison flags are not
    /// consulted.
    /// </summary>
    public bool DocumentIsUploaded(string documentId)
    {
      Document document = new Document(documentId);
       
      return serviceLocator.GroupStateRepository.PropertyIsSignaled(document, documentUploadedGroupName);
    }
    
    public bool ComparisonSourceDocumentIsUploaded(string documentId, ComparisonSourceDocumentType sourceDocumentType)
    {
      Document document = new Document(documentId);

      return serviceLocator.GroupStateRepository.PropertyIsSignaled(document, GetDocumentComparisonGroupName(documentUploadedGroupName, sourceDocumentType));
    }
    
    public Document GetRedirectedDocument(string notRedirectedDocumentId)
    {
      // A document is uploaded when the client uploads it. If the redirection property
      // is signalled, the uploaded document is a duplicate. It does not have its own
      // complete set of output files, instead it uses the files from the original.
      Document document = new Document(notRedirectedDocumentId);

      // Waits first because the redirection entry is written in FindDocumentMatch, before the
      // uploaded flag is signaled; reading earlier could miss it and return the session's own
      // document.
      WaitForDocumentToBeUploaded(notRedirectedDocumentId, applicationConfig.DocumentAcquisitionTimeout);

      string documentId = serviceLocator.GroupStateRepository.ReadString(document, sourceDocumentFileRedirectionGroupName);

      // An empty or absent redirection means no duplicate was used, so the session's own document
      // is returned.
      if (!string.IsNullOrEmpty(documentId))
        return new Document(documentId);

      return document;
    }
    
    #endregion Public Methods

    #region Private Methods
    /// <summary>
    /// The stream is stored under the session's own document even when a duplicate is later found;
    /// only the work file id entry is skipped on a match.
    /// </summary>
    private void StoreOrRedirectDocumentFile(ViewingSession viewingSession, Stream stream, ref string sourceDocumentFileExtension)
    {
      Document document = new Document(viewingSession.Id);

      string workFileId;
      // StoreDocument may change sourceDocumentFileExtension through ref and hands back the work
      // file id that forms the cache key below.
      documentRepository.StoreDocument(document, stream, viewingSession.GetCreationProperties().serverCaching, ref sourceDocumentFileExtension, out workFileId); //server-client

      serviceLocator.GroupStateRepository.WriteStringIfNull(document, fileExtensionGroupName, sourceDocumentFileExtension);

      if (!FindDocumentMatch(viewingSession, workFileId, sourceDocumentFileExtension))
          serviceLocator.GroupStateRepository.WriteStringIfNull(document, documentWorkFileIdGroupName, workFileId);
    }

    /// <summary>
    /// Decides whether the session can reuse an earlier session's outputs. Candidates are kept as a
    /// JSON list under a key made from the work file id and the extension. The method returns true
    /// only after writing a redirection to a live candidate; otherwise, when caching is on, the
    /// session adds itself as a candidate. Expired or stopped candidates are pruned from the stored
    /// list along the way.
    /// </summary>
    private bool FindDocumentMatch(ViewingSession viewingSession, string workFileId, string sourceDocumentFileExtension)
    {
      Document document = new Document(viewingSession.Id);
      bool matchFound = false;
      List<DocumentFileMatch> candidateFileMatchList = null;
      bool updateCandidateFileMatchList = false;
      ViewingSessionProperties currentViewingSessionProperties = viewingSession.GetCreationProperties();

      string candidateFileMatchListKey = null;
      string candidateFileMatchListContents = null;

      // Caching is off when serverCaching is "none" or any watermark is set; the list is then
      // neither read nor written, and the method returns false while still marking the session as
      // used.
      bool isCachingEnabled = true;

      // Turn off caching if disabled in the viewing session props
      if (currentViewingSessionProperties.serverCaching == "none")
      {
        isCachingEnabled = false;
      }

      // Don't cache the file if it has to be watermarked.
      if (isCachingEnabled)
      {
        if (currentViewingSessionProperties.watermarks.Any() || !string.IsNullOrEmpty(currentViewingSessionProperties.watermarkText))
        {
          logger.Info("Caching is disabled for this viewing session because the document is to be watermarked.");
          isCachingEnabled = false;
        }
      }

      if (isCachingEnabled)
      {
        // For work file id "abc" and extension "pdf" the key is "DocumentMatchCandidates_abc_pdf",
        // a global key not tied to one document.
        candidateFileMatchListKey = documentMatchCandidatesGroupName + workFileId + "_" + sourceDocumentFileExtension;

        candidateFileMatchListContents = serviceLocator.GroupStateRepository.ReadString(candidateFileMatchListKey);
      }

      if (!string.IsNullOrEmpty(candidateFileMatchListContents) && isCachingEnabled)
      {
        var expiredCandidates = new List<DocumentFileMatch>();
        // There are cached processed files that might match this uploaded file.
        candidateFileMatchList = JsonConvert.DeserializeObject<List<DocumentFileMatch>>(candidateFileMatchListContents);

        if (candidateFileMatchList != null)
        {
          // Candidates are tried in list order, so the earliest-added live candidate with a
          // matching password and settings wins.
          foreach (DocumentFileMatch candidate in candidateFileMatchList)
          {
            //if the passwords don't match, skip this candidate
            if (candidate.password != currentViewingSessionProperties.password)
            {
              continue;
            }

            if (DocumentIsExpired(candidate.documentID))
            {
              expiredCandidates.Add(candidate);
            }
            else
            {
              try
              {
                // A candidate whose session is stopped or errored is treated like an expired one
                // and removed from the list.
                viewingSessionPropertiesRepository.ThrowIfViewingSessionIsStoppedOrErrored(candidate.documentID);
              }
              catch
              {
                expiredCandidates.Add(candidate);
                continue;
              }

              //if the contents differ, skip this candidate
              if (currentViewingSessionProperties.countOfInitialPages != viewingSessionPropertiesRepository.Read(candidate.documentID).countOfInitialPages || 
                  currentViewingSessionProperties.serverSideSearch != viewingSessionPropertiesRepository.Read(candidate.documentID).serverSideSearch)
              {
                continue;
              }

              logger.Info("Redirecting {0} to existing duplicate {1}", viewingSession.Id, candidate.documentID);

              // WriteStringIfNull keeps any redirection already set for this session.
              serviceLocator.GroupStateRepository.WriteStringIfNull(document, sourceDocumentFileRedirectionGroupName, candidate.documentID);
              matchFound = true;

              // The reused candidate's usage timestamp is refreshed, which keeps it out of
              // GetOldUnexpiredDocuments for now.
              MarkAsRecentlyUsed(candidate.documentID);

              Document duplicateDocument = new Document(candidate.documentID);
              documentRepository.UpdateDocument(duplicateDocument); //server-client 3b. synch duplicate document

              break;
            }
          }

          // Removal waits until after the loop because the list cannot change while it is
          // enumerated; the removed entries are the same instances taken from the list.
          if (expiredCandidates.Count > 0)
          {
            foreach (DocumentFileMatch expiredCandidate in expiredCandidates)
            {
              candidateFileMatchList.Remove(expiredCandidate);
            }
            updateCandidateFileMatchList = true;
          }
        }
      }

      // Without a match, this session becomes a candidate for later uploads of the same file,
      // stored with its password so only sessions with the same password reuse it.
      if (!matchFound)
      {
        if (isCachingEnabled)
        {
          if (candidateFileMatchList == null)
          {
            candidateFileMatchList = new List<DocumentFileMatch>();
          }

          candidateFileMatchList.Add(new DocumentFileMatch() { documentID = document.DocumentID, password = currentViewingSessionProperties.password });

          updateCandidateFileMatchList = true;
        }

        MarkAsRecentlyUsed(document.DocumentID);
      }

      // The list is rewritten whole when it was pruned or extended; when nothing changed, no write
      // is made.
      if (updateCandidateFileMatchList)
      {
        candidateFileMatchListContents = JsonConvert.SerializeObject(candidateFileMatchList);

        serviceLocator.GroupStateRepository.WriteStringAlways(candidateFileMatchListKey, candidateFileMatchListContents);
      }

      return matchFound;
    }

    /// <summary>
    /// The extension starts empty and is filled by StoreDocument; the validator runs after the
    /// store, so a rejected format leaves the stored file but no recorded extension or id.
    /// </summary>
    private void StoreComparisonDocumentFile(ViewingSession viewingSession, Stream stream, ComparisonSourceDocumentType documentType, Action<string> sourceDocumentFormatValidator)
    {
      Document document = new Document(viewingSession.Id);

      string workFileId;
      string sourceDocumentFileExtension = String.Empty;
      documentRepository.StoreDocument(document, stream, viewingSession.GetCreationProperties().serverCaching, ref sourceDocumentFileExtension, out workFileId);  //server-client

      if (sourceDocumentFormatValidator != null)
      {
        sourceDocumentFormatValidator.Invoke(sourceDocumentFileExtension);
      }
      
      serviceLocator.GroupStateRepository.WriteStringIfNull(document, GetDocumentComparisonGroupName(fileExtensionGroupName, documentType), sourceDocumentFileExtension);
      serviceLocator.GroupStateRepository.WriteStringIfNull(document, GetDocumentComparisonGroupName(documentWorkFileIdGroupName, documentType), workFileId);
    }

    /// <summary>
    /// maxTimeAlarm is an absolute deadline in milliseconds since a fixed epoch, and each wait gets
    /// the time left until it. For a deadline 5000 ms away, the upload wait gets 5000; if that wait
    /// and the download take 3000, the downloaded wait gets about 2000. A deadline already passed
    /// throws TimeoutException without waiting.
    /// </summary>
    public string MakeSourceDocumentAvailable(Document redirectedDocument, long maxTimeAlarm)
    {
      long nowms = (long)(DateTime.UtcNow - (new DateTime(2013, 1, 1))).TotalMilliseconds;
      int timeout = (int)(maxTimeAlarm - nowms); //timeout is an int

      if(timeout > 0)
      {
        WaitForDocumentToBeUploaded(redirectedDocument.DocumentID, timeout);
      }
      else
      {
        throw new TimeoutException("Timeout error, waiting for document to be avaialble '" + redirectedDocument.DocumentID + "'");
      }

      // Only the caller that wins the downloading flag fetches; the others go straight to waiting
      // on the downloaded flag.
      DownloadSourceFileIfNecessary(redirectedDocument);

      // The remaining time is recomputed after the download, so time spent fetching is taken out
      // of the second wait.
      nowms = (long)(DateTime.UtcNow - (new DateTime(2013, 1, 1))).TotalMilliseconds;
      timeout = (int)(maxTimeAlarm - nowms);

      if(timeout > 0)
      {
        runningInstanceStateRepository.WaitForPropertyToSignal(redirectedDocument, documentDownloadedGroupName, timeout, () => viewingSessionPropertiesRepository.ThrowIfViewingSessionIsStoppedOrErrored(redirectedDocument.DocumentID));
      }
      else
      {
        throw new TimeoutException("Timeout error, waiting for document to be avaialble '" + redirectedDocument.DocumentID + "'");
      }

      // The local contents JSON is written before the downloaded flag is signaled, so it is
      // present once the wait returns.
      LocalContentsReference localContents = JsonConvert.DeserializeObject<LocalContentsReference>(serviceLocator.GroupStateRepository.ReadString(redirectedDocument, sourceDocumentLocalContentsGroupName));

      return localContents.GetPrimary().localPath;
    }

    /// <summary>
    /// Same steps as MakeSourceDocumentAvailable, but returns the whole contents reference rather
    /// than only the primary item's local path.
    /// </summary>
    public LocalContentsReference MakeSourceDocumentContentsAvailable(Document redirectedDocument, long maxTimeAlarm)
    {
      long nowms = (long)(DateTime.UtcNow - (new DateTime(2013, 1, 1))).TotalMilliseconds;
      int timeout = (int)(maxTimeAlarm - nowms); //timeout is an int

      if(timeout > 0)
      {
        WaitForDocumentToBeUploaded(redirectedDocument.DocumentID, timeout);
      }
      else
      {
        throw new TimeoutException("Timeout error, waiting for document to be avaialble '" + redirectedDocument.DocumentID + "'");
      }

      DownloadSourceFileIfNecessary(redirectedDocument);

      nowms = (long)(DateTime.UtcNow - (new DateTime(2013, 1, 1))).TotalMilliseconds;
      timeout = (int)(maxTimeAlarm - nowms);

      if(timeout > 0)
      {
        runningInstanceStateRepository.WaitForPropertyToSignal(redirectedDocument, documentDownloadedGroupName, timeout, () => viewingSessionPropertiesRepository.ThrowIfViewingSessionIsStoppedOrErrored(redirectedDocument.DocumentID));
      }
      else
      {
        throw new TimeoutException("Timeout error, waiting for document to be avaialble '" + redirectedDocument.DocumentID + "'");
      }

      LocalContentsReference localContents = JsonConvert.DeserializeObject<LocalContentsReference>(serviceLocator.GroupStateRepository.ReadString(redirectedDocument, sourceDocumentLocalContentsGroupName));

      return localContents;
    }

    /// <summary>
    /// Same deadline scheme using the type-prefixed upload, downloading, downloaded and local
    /// contents keys, so Original and Revised sources are fetched independently.
    /// </summary>
    public string MakeComparisonSourceDocumentAvailable(Document redirectedDocument, ComparisonSourceDocumentType sourceDocumentType, long maxTimeAlarm)
    {
      long nowms = (long)(DateTime.UtcNow - (new DateTime(2013, 1, 1))).TotalMilliseconds;
      int timeout = (int)(maxTimeAlarm - nowms); //timeout is an int

      if (timeout > 0)
      {
        WaitForComparisonSourceDocumentToBeUploaded(redirectedDocument.DocumentID, sourceDocumentType, timeout);
      }
      else
      {
        throw new TimeoutException(string.Format("Timeout error, waiting for comparison source {0} document to be avaialble '{1}'", sourceDocumentType, redirectedDocument.DocumentID));
      }

      DownloadComparisonSourceFileIfNecessary(redirectedDocument, sourceDocumentType);

      nowms = (long)(DateTime.UtcNow - (new DateTime(2013, 1, 1))).TotalMilliseconds;
      timeout = (int)(maxTimeAlarm - nowms);

      if (timeout > 0)
      {
        runningInstanceStateRepository.WaitForPropertyToSignal(redirectedDocument, GetDocumentComparisonGroupName(documentDownloadedGroupName, sourceDocumentType), timeout, () => viewingSessionPropertiesRepository.ThrowIfViewingSessionIsStoppedOrErrored(redirectedDocument.DocumentID));
      }
      else
      {
        throw new TimeoutException("Timeout error, waiting for document to be avaialble '" + redirectedDocument.DocumentID + "'");
      }

      LocalContentsReference localContents = JsonConvert.DeserializeObject<LocalContentsReference>(serviceLocator.GroupStateRepository.ReadString(redirectedDocument, GetDocumentComparisonGroupName(sourceDocumentLocalContentsGroupName, sourceDocumentType)));

      return localContents.GetPrimary().localPath;
    }

    /// <summary>
    /// Collects non-expired sessions whose last use is before the cutoff or that lack a usable
    /// usage record. The cutoff is formatted as a round-trip UTC string, as MarkAsRecentlyUsed
    /// writes lastUsedUtcDate, so text order follows time order: both are fixed-width fields
    /// running from year down to fractions of a second.
    /// </summary>
    public IEnumerable<string> GetOldUnexpiredDocuments(DateTime cutoffTime)
    {
      IEnumerable<string> documentIds = serviceLocator.GroupStateRepository.GetAllViewingSessionIds();
      string uscutoff = cutoffTime.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
      var oldItems = new List<string>();

      foreach(string documentId in documentIds)
      {
        if (!DocumentIsExpired(documentId))
        {
          Document document = new Document(documentId);
          string usageDataString = serviceLocator.GroupStateRepository.ReadString(document, documentUsageGroupName);
          if (string.IsNullOrEmpty(usageDataString))
          {
            oldItems.Add(documentId);
          }
          else
          {
            // A usage record that deserializes to null or holds an empty date also counts as old.
            UsageData usageData = JsonConvert.DeserializeObject<UsageData>(usageDataString);
            if (usageData == null || string.IsNullOrEmpty(usageData.lastUsedUtcDate))
            {
              oldItems.Add(documentId);
            }
            else if (string.Compare(usageData.lastUsedUtcDate, uscutoff) < 0)
            {
              oldItems.Add(documentId);
            }
          }
        }
      }

      return oldItems;
    }

    public class UsageData
    {
      public string lastUsedUtcDate;
    }

    /// <summary>
    /// Overwrites the usage record on each call, so only the latest use is kept.
    /// </summary>
    public void MarkAsRecentlyUsed(string documentId)
    {
      UsageData usageData = new UsageData();

      // Serialize in UTC time
      usageData.lastUsedUtcDate = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);

      string groupContents = JsonConvert.SerializeObject(usageData);

      Document document = new Document(documentId);
      serviceLocator.GroupStateRepository.WriteStringAlways(document, documentUsageGroupName, groupContents);
    }

    public class ExpiredDocumentData
    {
      public string expirationUtcDate;
    }

    /// <summary>
    /// Only the first expiration is recorded; a later call with another time leaves it unchanged.
    /// The time is formatted as passed in.
    /// </summary>
    public void ExpireDocument(string documentId, DateTime expirationTime)
    {
      var document = new Document(documentId);

      string groupContents = serviceLocator.GroupStateRepository.ReadString(document, documentExpiredGroupName);

      if (string.IsNullOrEmpty(groupContents))
      {
        var expirationData = new ExpiredDocumentData();

        expirationData.expirationUtcDate = expirationTime.ToString("o", CultureInfo.InvariantCulture);

        groupContents = JsonConvert.SerializeObject(expirationData);

        serviceLocator.GroupStateRepository.WriteStringIfNull(document, documentExpiredGroupName, groupContents);
      }
    }

    /// <summary>
    /// "Expired" means no longer usable, or expiring.
    /// Expiring means still usable by those that have already uploaded the document.
    /// </summary>
    public bool DocumentIsExpired(string documentId)
    {
      // A document counts as expired when it has an expiration record, and also when it has
      // neither an expiration nor a usage record; only a usage record with no expiration makes it
      // unexpired.
      Document document = new Document(documentId);
      string groupContents = serviceLocator.GroupStateRepository.ReadString(document, documentExpiredGroupName);

      if (string.IsNullOrEmpty(groupContents))
      {
        string usageGroupContents = serviceLocator.GroupStateRepository.ReadString(document, documentUsageGroupName);

        if (string.IsNullOrEmpty(usageGroupContents))
        {
          return true;
        }
        else
        {
          return false;
        }
      }
      else
      {
        return true;
      }
    }

    /// <summary>
    /// No expiration record gives false; cutoffTimeString must use the same round-trip format as
    /// the stored date for the text comparison to follow time order.
    /// </summary>
    public bool DocumentExpiredBefore(string documentId, string cutoffTimeString)
    {
      var document = new Document(documentId);
      string groupContents = serviceLocator.GroupStateRepository.ReadString(document, documentExpiredGroupName);

      if (string.IsNullOrEmpty(groupContents))
      {
        return false;
      }

      var data = JsonConvert.DeserializeObject<ExpiredDocumentData>(groupContents);

      if (!string.IsNullOrEmpty(data.expirationUtcDate) && string.Compare(data.expirationUtcDate, cutoffTimeString) < 0)
      {
        return true;
      }

      return false;
    }

    /// <summary>
    /// Deletes the files directly inside the document's folder under this instance's temp folder,
    /// then the folder itself. A missing folder counts as success. Any exception, such as from a
    /// file in use or a subfolder that keeps the folder non-empty, returns false, possibly after
    /// some files were already removed.
    /// </summary>
    public bool DeleteDocument(Document document)
    {
      string folder = GetDocumentFolder(document);

      if (!Directory.Exists(folder))
        return true;

      try
      {
        var files = Directory.EnumerateFiles(folder).ToArray();
        foreach (string file in files)
        {
          File.Delete(file);
        }

        Directory.Delete(folder);
      }
      catch
      {
        return false;
      }

      return true;
    }

    public string GetDocumentFileId(Document document)
    {
      return documentRepository.GetInternalId(document);  //server-client
    }

    public string GetComparisonSourceDocumentFileId(Document document, ComparisonSourceDocumentType sourceDocumentType)
    {
      return documentRepository.GetInternalComparisonSourceId(document, sourceDocumentType);  //server-client
    }

    string GetDocumentFolder(Document document)
    {
      return Path.Combine(tempFolder, document.DocumentID);
    }

    void DownloadSourceFileIfNecessary(Document redirectedDocument)
    {
      // Only when SignalProperty returns true does this call fetch; it writes the local contents
      // before signaling downloaded, because waiters read the contents as soon as that flag is
      // set.
      if(runningInstanceStateRepository.SignalProperty(redirectedDocument, documentDownloadingGroupName))
      {
        string localContents = JsonConvert.SerializeObject(documentRepository.MakeLocalContentsAvailable(redirectedDocument));  //server-client

        serviceLocator.GroupStateRepository.WriteStringIfNull(redirectedDocument,  sourceDocumentLocalContentsGroupName, localContents);

        runningInstanceStateRepository.SignalProperty(redirectedDocument, documentDownloadedGroupName);
      }
    }

    /// <summary>
    /// Same single-fetch scheme keyed per source type, so the original and revised fetches for one
    /// document proceed separately.
    /// </summary>
    void DownloadComparisonSourceFileIfNecessary(Document redirectedDocument, ComparisonSourceDocumentType sourceDocumentType)
    {
      if (runningInstanceStateRepository.SignalProperty(redirectedDocument, GetDocumentComparisonGroupName(documentDownloadingGroupName, sourceDocumentType)))
      {
        string localContents = JsonConvert.SerializeObject(documentRepository.MakeLocalComparisonSourceContentsAvailable(redirectedDocument, sourceDocumentType));  //server-client

        serviceLocator.GroupStateRepository.WriteStringIfNull(redirectedDocument, GetDocumentComparisonGroupName(sourceDocumentLocalContentsGroupName, sourceDocumentType), localContents);

        runningInstanceStateRepository.SignalProperty(redirectedDocument, GetDocumentComparisonGroupName(documentDownloadedGroupName, sourceDocumentType));
      }
    }

    /// <summary>
    /// Compares a stream with a file, first by length and then in 16384-byte chunks. stream1 is
    /// rewound to its start, so it must be seekable. A read that returns different counts from the
    /// two sides, or zero before all bytes are counted, yields false.
    /// </summary>
    bool FilesAreIdentical(Stream stream1, string file2Name)
    {
      //Streams must be closed because there is a file lock that persists until the GC gets around to freeing it
      using (Stream stream2 = new FileStream(file2Name, FileMode.Open, FileAccess.Read, FileShare.Read))
      {
        // For example, two 20000-byte inputs are compared as one 16384-byte chunk followed by 3616
        // bytes.
        if (stream1.Length != stream2.Length)
          return false;

        int readCount = 16384;

        byte[] stream1Bytes = new byte[readCount];
        byte[] stream2Bytes = new byte[readCount];

        stream1.Seek(0, SeekOrigin.Begin);
        stream2.Seek(0, SeekOrigin.Begin);

        long countRemaining = stream1.Length;

        while (countRemaining > 0)
        {
          int count1 = stream1.Read(stream1Bytes, 0, readCount);
          int count2 = stream2.Read(stream2Bytes, 0, readCount);


          if ((count1 != count2) || (count1 < 1))
            return false;

          for (int i = 0; i < count1; i++)
          {
            if (stream1Bytes[i] != stream2Bytes[i])
              return false;
          }

          countRemaining -= count1;
        }
      }

      return true;
    }

    #endregion Private Methods

}
}
