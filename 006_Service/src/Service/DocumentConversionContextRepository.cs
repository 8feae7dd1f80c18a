/*
 * Stores a document's conversion context as JSON in group state and reads it back. WriteContext
 * serializes the context under a fixed group name and then raises a created signal for the same
 * document. GetContext reads that string back and deserializes it into a
 * DocumentConversionContext.
 */
using Newtonsoft.Json;
using MiveNia;
using System;

namespace Service
{
    internal class DocumentConversionContextRepository : IDocumentConversionContextRepository
    {
        private IGroupStateRepository groupStateRepository;

        private const string documentConversionContextGroupName = "DocumentConversionContext";
        private const string documentConversionContextCreatedSignalName = "DocumentConversionContext_Created";

        public DocumentConversionContextRepository(IGroupStateRepository groupStateRepository)
        {
            this.groupStateRepository = groupStateRepository;
        }
        public void WriteContext(Document document, DocumentConversionContext documentConversionContext)
        {
            groupStateRepository.WriteStringIfNull(
                document,
                DocumentConversionContextRepository.documentConversionContextGroupName,
                JsonConvert.SerializeObject(documentConversionContext));
            // The signal is raised only after the write call has returned, so anything driven by
            // it runs once the serialized context has been handed to the store.
            groupStateRepository.SignalProperty(
                document,
                DocumentConversionContextRepository.documentConversionContextCreatedSignalName);
        }

        public DocumentConversionContext GetContext(Document document)
        {
            string jsonContext = groupStateRepository.ReadString(
                document,
                DocumentConversionContextRepository.documentConversionContextGroupName,
                0,
                null);
            // A null or empty stored string ends here with an exception, instead of deserializing
            // into a null context.
            if (string.IsNullOrEmpty(jsonContext))
            {
                throw new Exception("Cached ConversionContext file was empty");
            }

            return JsonConvert.DeserializeObject<DocumentConversionContext>(jsonContext);
        }
    }
}
