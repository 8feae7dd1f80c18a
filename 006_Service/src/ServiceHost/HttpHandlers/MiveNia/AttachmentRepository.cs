/*
 * Stores a document's attachment list as JSON in the "Attachments" group of the group-state store.
 * The key is a document built from the given ID. Read returns null when nothing is stored, and
 * callers take null to mean the list is not yet prepared. Write stores only through
 * WriteStringIfNull.
 */
using Newtonsoft.Json;
using NLog;
using MiveNia;
using System;

namespace ServiceHost.HttpHandlers.MiveNia
{
	internal class AttachmentRepository : IAttachmentRepository
	{
		private static Logger logger = LogManager.GetCurrentClassLogger();
		
		private const string attachmentsGroupName = "Attachments";
		private readonly IGroupStateRepository groupStateRepository;

		public AttachmentRepository(IGroupStateRepository groupStateRepository)
		{
			this.groupStateRepository = groupStateRepository;
		}

		public Attachments Read(string documentId)
		{
			var document = new global::MiveNia.Document(documentId);
			var attachmentsJson = groupStateRepository.ReadString(document, attachmentsGroupName);
			if (string.IsNullOrEmpty(attachmentsJson))
            {
				// A missing or empty value means no list has been written, so the caller goes on
				// to prepare one.
				return null;
            }

			var attachments = JsonConvert.DeserializeObject<Attachments>(attachmentsJson);

			return attachments;
		}

		public void Write(string documentId, Attachments attachments)
		{
			if (attachments == null)
			{
				// Null is rejected here so that JSON "null" is never written in place of a list.
				throw new ArgumentNullException(nameof(attachments));
			}

			var document = new global::MiveNia.Document(documentId);
			var attachmentsJson = JsonConvert.SerializeObject(attachments);
			this.groupStateRepository.WriteStringIfNull(document, attachmentsGroupName, attachmentsJson);
		}
	}
}
