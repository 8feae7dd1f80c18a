/*
 * Tracks which markup burner processes belong to which viewing session, both in memory and in the
 * group state store. Adding records the pair in a NameValueCollection under mutex, then writes a
 * store item for the session's Document. MarkupBurnerExists checks memory first and falls back to
 * the store, then caches a pair it found there so later checks stay in memory.
 */
using Ninject;
using MiveNia;
using System;
using System.Collections.Specialized;

namespace ServiceHost.HttpHandlers.MiveNia
{
    class MarkupBurnerRepository : IMarkupBurnerRepository
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private readonly IGroupStateRepository groupStateRepository;
        private const string markupBurnerProcessGroupName = "MarkupBurnerProcess";
        private Object mutex = new Object();
        /// <summary>
        /// One key can hold several process ids: adding ("s","a") and then ("s","b") makes
        /// GetValues("s") return both. The collection's default key comparison ignores case.
        /// </summary>
        private NameValueCollection markupBurnerProcesses = new NameValueCollection();

        public MarkupBurnerRepository(IGroupStateRepository groupStateRepository)
        {
            this.groupStateRepository = groupStateRepository;
        }

        public void AddMarkupBurner(String viewingSessionId, String processId)
        {
            lock (mutex)
            {
                markupBurnerProcesses.Add(viewingSessionId, processId);
            }

            Write(viewingSessionId, processId);
        }

        public bool MarkupBurnerExists(String viewingSessionId, String processId)
        {
            bool isValid = false;

            lock (mutex)
            {
                isValid = ContainsValue(markupBurnerProcesses, viewingSessionId, processId);
            }

            // On a memory miss the store is read outside the lock. Any non-empty stored value
            // counts as a match, because the item name already contains the process id.
            if (!isValid)
            {
                String savedProcessId = Read(viewingSessionId, processId);
                if (!String.IsNullOrEmpty(savedProcessId))
                {
                    lock (mutex)
                    {
                        // Checked again under the lock because another thread may have cached the
                        // same pair while the store was being read; the re-check keeps a duplicate
                        // value out of the collection.
                        isValid = ContainsValue(markupBurnerProcesses, viewingSessionId, processId);

                        if (!isValid)
                        {
                            markupBurnerProcesses.Add(viewingSessionId, processId);
                            isValid = true;
                        }
                    }
                }
            }

            return isValid;
        }

        public String Read(String viewingSessionId, String processId)
        {
            Document document = new Document(viewingSessionId);
            // The item name joins the group name and the process id, e.g. process "p1" gives
            // "MarkupBurnerProcess_p1" under the session's Document.
            String itemName = String.Format("{0}_{1}", markupBurnerProcessGroupName, processId);
            String value = groupStateRepository.ReadString(document, itemName);
            if (String.IsNullOrEmpty(value))
            {
                return null;
            }

            return value;
        }

        public void Write(String viewingSessionId, String processId)
        {
            // A null or empty process id throws before the store is touched.
            if (String.IsNullOrEmpty(processId))
            {
                throw new ArgumentNullException("processId"); 
            }

            Document document = new Document(viewingSessionId);
            String itemName = String.Format("{0}_{1}", markupBurnerProcessGroupName, processId);
            groupStateRepository.WriteStringIfNull(document, itemName, processId);
        }

        private bool ContainsValue(NameValueCollection nvc, String viewingSessionId, String processId)
        {
            bool found = false;

            // GetValues returns null for an unknown session id, which counts as not found.
            string[] markupBurnerProcesses = nvc.GetValues(viewingSessionId);
            if (markupBurnerProcesses != null)
            {
                found = Array.IndexOf(markupBurnerProcesses, processId) != -1;
            }

            return found;
        }
    }
}
