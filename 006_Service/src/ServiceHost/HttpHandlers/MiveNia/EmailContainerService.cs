/*
 * Email attachment container. Both calls resolve the session's document through its redirect
 * before calling the email conversion service. The first call asks that service for the attachment
 * list, and the second asks it for the folder of extracted files. Each attachment's filename
 * becomes the display name, and its filenameHash becomes the file name inside that folder. No
 * state is held between the two calls.
 */
using System.Collections.Generic;
using MiveNia;
using Service.Domain;

namespace ServiceHost.HttpHandlers.MiveNia
{
	internal class EmailContainerService : IAttachmentContainerService
	{
		/// <summary>
		/// Name the factory uses to resolve this service from the kernel.
		/// </summary>
		public const string containerType = "email";

		private readonly IPccEmailConversionService pccEmailConversionService;
		private readonly IDocumentFileRepository documentFileRepository;
		private readonly IGroupStateRepository groupStateRepository;

		public EmailContainerService(IDocumentFileRepository documentFileRepository,
			IGroupStateRepository groupStateRepository,
			IPccEmailConversionService pccEmailConversionService)
		{
			this.pccEmailConversionService = pccEmailConversionService;
			this.documentFileRepository = documentFileRepository;
			this.groupStateRepository = groupStateRepository;
		}

		public string GetContainerType()
		{
			return containerType;
		}

		public List<AttachmentFile> GetAttachmentsList(string sourceDocumentFileName, ViewingSession viewingSession)
		{
			var rootDocument = new global::MiveNia.Document(viewingSession.Id);
			var redirectedDocument = documentFileRepository.GetRedirectedDocument(rootDocument.DocumentID);
			var attachments = pccEmailConversionService.RequestAttachments(sourceDocumentFileName, redirectedDocument,
				viewingSession.GetCreationProperties(), groupStateRepository);
			// Entries keep the order the conversion service returned, which AttachmentService
			// relies on to match files to sessions by index.
			var attachmentFileList = new List<AttachmentFile>();
			foreach (var attachment in attachments)
			{
				var attachmentFile = new AttachmentFile() {displayName = attachment.filename, filename = attachment.filenameHash};
				attachmentFileList.Add(attachmentFile);
			}

			return attachmentFileList;
		}

		public string ExtractAttachments(string sourceDocumentFileName, ViewingSession viewingSession)
		{
			var rootDocument = new global::MiveNia.Document(viewingSession.Id);
			var redirectedDocument = documentFileRepository.GetRedirectedDocument(rootDocument.DocumentID);
			var viewingSessionProperties = viewingSession.GetCreationProperties();

			// The returned folder is later joined with each AttachmentFile.filename to open the
			// extracted file.
			var extractedPath =
				pccEmailConversionService.ExtractAttachments(sourceDocumentFileName, redirectedDocument, viewingSessionProperties);
			return extractedPath;
		}
	}
}
