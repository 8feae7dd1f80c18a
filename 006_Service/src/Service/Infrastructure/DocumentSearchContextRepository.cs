/*
 * Stores and loads a document's text search context as JSON, through a group state repository
 * under a fixed group name. Loading deserializes whatever string is stored, and throws when
 * nothing is stored. Saving serializes the context, writes it through WriteStringIfNull, and then
 * raises a signal under a separate name.
 */
using CommonCode;
using MiveNia;
using System;

namespace Service.Infrastructure
{
    internal class DocumentSearchContextRepository : IDocumentSearchContextRepository
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Group under which the serialized context is stored and read, so both methods must keep
        /// using the same name.
        /// </summary>
        private const string searchContextGroupName = "SearchContext";
        /// <summary>
        /// Signal raised after every write call, so that others can learn a context has been
        /// stored.
        /// </summary>
        private const string searchContextCreatedSignalName = "SearchContext_Created";
        private readonly IApplicationConfig applicationConfig;
        private IGroupStateRepository groupStateRepository;
        private ServiceHost.HttpHandlers.MiveNia.IViewingSessionPropertiesRepository viewingSessionPropertiesRepository;

        public DocumentSearchContextRepository(IGroupStateRepository groupStateRepository, ServiceHost.HttpHandlers.MiveNia.IViewingSessionPropertiesRepository viewingSessionPropertiesRepository, IApplicationConfig applicationConfig)
        {
            this.groupStateRepository = groupStateRepository;
            this.viewingSessionPropertiesRepository = viewingSessionPropertiesRepository;
            this.applicationConfig = applicationConfig;
        }

        /// <summary>
        /// Retrieves search context for a document from the share drive
        /// </summary>
        /// <param name="document"></param>
        /// <returns>In memory search context for the document</returns>
        public TextSearchContextResponse GetSearchContext(Document document)
        {
            // An empty or missing value throws instead of returning null. Callers must handle the
            // exception when no context has been written yet.
            string result = groupStateRepository.ReadString(document, searchContextGroupName, 0, null);
            if (string.IsNullOrEmpty(result))
            {
                throw new Exception("Cached SearchContext file was empty");
            }
            var searchContextResult = Newtonsoft.Json.JsonConvert.DeserializeObject<TextSearchContextResponse>(result);
            return searchContextResult;
        }

        /// <summary>
        /// Saves the search context for document in the cache directory, if not already available
        /// </summary>
        /// <param name="document"></param>
        /// <param name="searchContext"></param>
        public void WriteSearchContext(Document document, TextSearchContextResponse searchContext)
        {
            // The write goes through WriteStringIfNull. The signal is raised only after that call
            // returns, and it is raised on every call.
            groupStateRepository.WriteStringIfNull(document, searchContextGroupName, Newtonsoft.Json.JsonConvert.SerializeObject(searchContext));
            groupStateRepository.SignalProperty(document, searchContextCreatedSignalName);
        }
    }
}
