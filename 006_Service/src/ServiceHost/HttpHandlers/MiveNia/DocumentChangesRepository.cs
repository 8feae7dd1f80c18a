/*
 * Stores each document's change stream in group state as numbered "Change-N" slots, together with
 * a completion signal and a JSON-encoded end-user error. WriteChange and WriteChanges fill the
 * slots, WriteCompletion raises the signal, and WriteEndUserError stores the error. ReadChanges
 * reads consecutive slots and returns the index to resume from, or null when the caller should
 * stop. When nothing was read, the stream is complete and an error is stored, ReadChanges throws
 * that error as an EndUserException.
 */
using System.Collections.Generic;
using System.Collections;
using Newtonsoft.Json;
using NLog;
using MiveNia;

namespace ServiceHost.HttpHandlers.MiveNia
{
    class DocumentChangesRepository : IDocumentChangesRepository
    {
        static Logger logger = LogManager.GetCurrentClassLogger();
        
        const string documentChangesCompletedSignalName = "DocumentChangesCompleted";
        const string documentChangesErrorGroupName = "DocumentChangesError";
        /// <summary>
        /// Pattern for slot names; change index 3 gives "Change-3".
        /// </summary>
        const string changeGroupName = "Change-{0}";

        readonly IGroupStateRepository groupStateRepository;

        string GetChangeGroupName(int changeIndex)
        {
            return string.Format(changeGroupName, changeIndex);
        }
    
        public DocumentChangesRepository(IGroupStateRepository groupStateRepository)
        {
            this.groupStateRepository = groupStateRepository;
        }

        public void ReadChanges(
            string documentId, 
            int startChangeIndex, 
            int limit, 
            out string[] changesData, 
            out int? nextChangeIndex)
        {       
            Document document = new Document(documentId);
            int changeIndex;
            ArrayList changesList = new ArrayList();

            // Reads at most limit slots; a start of 5 and a limit of 10 read slots 5 to 14.
            // Afterwards changeIndex is the first slot not returned. If limit is zero or negative,
            // nothing is read.
            for (changeIndex = startChangeIndex; changeIndex < limit + startChangeIndex; changeIndex++)
            {
                string changeData = groupStateRepository.ReadString(
                    document,
                    GetChangeGroupName(changeIndex));
                // A null or empty slot marks the end of what has been written so far.
                if (string.IsNullOrEmpty(changeData))
                {
                    break;
                }
                changesList.Add(changeData);
            }
            // ToArray(typeof(string)) returns an Array whose runtime type is string[], so the as
            // cast succeeds.
            changesData = changesList.ToArray(typeof(string)) as string[];
            
            bool needReporting = false;
            string encodedEndUserError = groupStateRepository.ReadString(document, 
                documentChangesErrorGroupName);
            if (string.IsNullOrEmpty(encodedEndUserError) == false)
            {
                needReporting = true;
            }
            
            bool hasCompleted = groupStateRepository.PropertyIsSignaled(
                document,
                documentChangesCompletedSignalName);
            if (hasCompleted)
            {
                // True when the loop stopped at limit while more stored changes follow.
                if (groupStateRepository.StringIsAvailable(document, GetChangeGroupName(changeIndex)))
                {
                    nextChangeIndex = changeIndex;
                }
                else
                {
                    // A non-null index when an error is stored sends the caller back, so the next
                    // read that finds nothing throws the error.
                    if (needReporting)
                    {
                        nextChangeIndex = changeIndex;
                    }
                    else
                    {
                        // Completed, no change left past changeIndex and no error: the caller
                        // stops reading.
                        nextChangeIndex = null;
                    }
                }
            }
            else
            {
                // Not yet completed, so more changes may still be written and the caller polls
                // again from changeIndex.
                nextChangeIndex = changeIndex;
            }

            // The non-short-circuit & evaluates all three conditions. Any changes still stored are
            // returned first; the error surfaces only on a read that returns nothing after
            // completion.
            if (changesData.Length == 0 &
                hasCompleted & needReporting)
            {
                // Parses the JSON written by WriteEndUserError and reads its httpStatus and
                // errorCode fields dynamically.
                dynamic errorData = JsonConvert.DeserializeObject(encodedEndUserError);
                var endUserException = new EndUserException();
                endUserException.HttpStatus = errorData.httpStatus;
                endUserException.ErrorCode = errorData.errorCode;

                throw endUserException;
            }
        }
        
        public void WriteChange(
            string documentId, 
            string changeData, 
            int changeIndex)
        {
            Document document = new Document(documentId);
            groupStateRepository.WriteStringIfNull(
                document,
                GetChangeGroupName(changeIndex),
                changeData);
        }
    
        public void WriteChanges(
            string documentId, 
            string[] changesData,
            int startChangeIndex)
        {
            foreach (string changeData in changesData)
            {
                // Uses consecutive indices; a start of 7 with three changes writes Change-7,
                // Change-8 and Change-9.
                WriteChange(documentId, changeData, startChangeIndex++);
            }
        }

        public void WriteCompletion(string documentId)
        {
            Document document = new Document(documentId);
            groupStateRepository.SignalProperty(
                document,
                documentChangesCompletedSignalName);
        }
        
        public void WriteEndUserError(
            string documentId,
            int httpStatus,
            string errorCode)
        {
            Dictionary<string, object> errData = new Dictionary<string, object>();
            // These key names must match the fields read back in ReadChanges.
            errData["httpStatus"] = httpStatus;
            errData["errorCode"] = errorCode;
            string encodedData = JsonConvert.SerializeObject(errData);

            Document document = new Document(documentId);
            groupStateRepository.WriteStringIfNull(
                document,
                documentChangesErrorGroupName,
                encodedData);
        }
    }
}
