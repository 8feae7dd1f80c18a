/*
 * PDF portfolio container. Listing attachments asks the PDF processing service to extract the
 * portfolio, using the session's password. It then keeps the source file name and the extraction
 * folder on the instance. ExtractAttachments returns that folder when given the same source file
 * name, and null otherwise. The two calls therefore share instance state and must run in that
 * order on the same instance. Each file name is the last segment of the extracted path.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using MiveNia;
using Service.Domain;

namespace ServiceHost.HttpHandlers.MiveNia
{
	internal class PdfPortfolioContainerService : IAttachmentContainerService
    {
        public const string containerType = "pdfPortfolio";

        private readonly IDocumentFileRepository documentFileRepository;
        private readonly IPccPdfProcessingService pccPdfProcessingService;

        /// <summary>
        /// Set by GetAttachmentsList and read by ExtractAttachments; they are null until a listing
        /// has run.
        /// </summary>
        private string sourceDocumentFileName;
        private string portfolioFolder;

		public PdfPortfolioContainerService(IDocumentFileRepository documentFileRepository,
			IPccPdfProcessingService pccPdfProcessingService)
		{
			this.pccPdfProcessingService = pccPdfProcessingService;
			this.documentFileRepository = documentFileRepository;
		}

		public string GetContainerType()
		{
			return containerType;
		}

		public List<AttachmentFile> GetAttachmentsList(string sourceDocumentFileName, ViewingSession viewingSession)
		{
			// This step uses the interactive timeout, not the acquisition timeout that
			// AttachmentService passes when fetching the source file.
			var timeout = ApiV1.DocumentInteractiveTimeoutAlarm;
			var creationProperties = viewingSession.GetCreationProperties();
			var rootDocument = new global::MiveNia.Document(viewingSession.Id);
			var redirectedDocument = documentFileRepository.GetRedirectedDocument(rootDocument.DocumentID);

			var extractPortfolioFilesResult = pccPdfProcessingService.RequestExtractPortfolioFiles(
				sourceDocumentFileName, redirectedDocument,
				creationProperties.password, timeout);
			var responseData =
				JsonConvert.DeserializeObject<PdfProcessingExtractPortfolioResponse>(
					extractPortfolioFilesResult.response);

			// Store these values for ExtractAttachments
			portfolioFolder = extractPortfolioFilesResult.portfolioFolder;
			// Stored so a later ExtractAttachments call can confirm it refers to the same source
			// file.
			this.sourceDocumentFileName = sourceDocumentFileName;

			var attachmentFileList = new List<AttachmentFile>();
			foreach (var file in responseData.data.files)
			{
				var attachmentFile = new AttachmentFile()
				{
					displayName = file.displayName,
					filename = Path.GetFileName(file.filePath)
				};
				attachmentFileList.Add(attachmentFile);
			}

			return attachmentFileList;
		}

		public string ExtractAttachments(string sourceDocumentFileName, ViewingSession viewingSession)
		{
			// An ordinal, case-sensitive match. A null name, or one that differs from the listed
			// name, gives null, and AttachmentService would then fail to build paths from it.
			return sourceDocumentFileName != null && sourceDocumentFileName.Equals(this.sourceDocumentFileName) ? portfolioFolder : null;
		}
	}
}
