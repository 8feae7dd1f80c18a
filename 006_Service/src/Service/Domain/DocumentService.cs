/*
 * Expires cached documents that are older than the configured cache period. The reference time is
 * the current UTC time, or cutOff when one is given. The repository is asked for unexpired
 * documents older than the reference time minus CacheExpirationPeriodSeconds. Each of those is
 * expired and stamped with the reference time.
 */
using System;
using ServiceHost.HttpHandlers.MiveNia;
using MiveNia;

namespace Service.Domain
{
    internal class DocumentService : IDocumentService
    {
        private readonly IDocumentFileRepository documentFileRepository;

        private readonly IApplicationConfig applicationConfig;

        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public DocumentService(IDocumentFileRepository documentFileRepository,IApplicationConfig applicationConfig)
        {
            this.documentFileRepository = documentFileRepository;
            this.applicationConfig = applicationConfig;
        }
        public void ExpireOldDocuments(DateTime? cutOff = null)
        {
            var now = DateTime.UtcNow;

            if (cutOff.HasValue)
            {
                // cutOff replaces the current time, not the threshold: with cutOff 12:00 and a
                // 3600-second period, the repository is asked for documents older than 11:00.
                now = cutOff.Value;
            }
            var cutOffTime = now.Subtract(TimeSpan.FromSeconds(applicationConfig.CacheExpirationPeriodSeconds));

            var docIds = this.documentFileRepository.GetOldUnexpiredDocuments(cutOffTime);

            foreach(var docId in docIds)
            {
                this.documentFileRepository.ExpireDocument(docId,now);
            }
        }
    }
}
