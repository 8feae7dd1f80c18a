/*
 * Markup burner that ignores its inputs and does no work. Creating always reports one fixed
 * process ID as processing at 0%. Querying that ID reports complete at 100%, and downloading
 * returns an embedded PDF. Any other process ID reports an error on the session and throws a 404
 * EndUserException.
 */
using System;
using System.IO;
using System.Reflection;
using Service.Domain;
using MiveNia;

namespace ServiceHost.HttpHandlers.MiveNia
{
	internal class CannedMarkupBurner : IMarkupBurnerService
	{
		// This is a static ID for the unlicensed mode implementation
		private const string cannedProcessId = "5rGUUh3Qxhf6VXm8RkBPfA";
		private const string cannedPdfResourceName = "Service.Resources.PrizmDoc-Viewer-Unlicensed.pdf";

		/// <summary>
		/// Nothing is stored per session, so any session that presents the fixed ID passes
		/// validation.
		/// </summary>
		public MarkupBurner CreateMarkupBurner(ViewingSession viewingSession, string contentType, Stream stream, string[] removeFormFields, RedactionServiceRedactionOptions redactionOptions)
		{
			return new MarkupBurner
			{
				processId = cannedProcessId,
				state = "processing",
				percentComplete = 0
			};
		}

		public MarkupBurner GetMarkupBurner(ViewingSession viewingSession, string processId)
		{
			ValidateMarkupBurnerProcess(viewingSession, processId);

			return new MarkupBurner
			{
				processId = cannedProcessId,
				state = "complete",
				percentComplete = 100
			};
		}

		public Stream GetBurnedDocument(ViewingSession viewingSession, string processId, string contentDispositionFilename, out string extension)
		{
			ValidateMarkupBurnerProcess(viewingSession, processId);

			extension = "pdf";

			// GetManifestResourceStream returns null when no resource has this name.
			return Assembly.GetExecutingAssembly().GetManifestResourceStream(cannedPdfResourceName);
		}

		private void ValidateMarkupBurnerProcess(ViewingSession viewingSession, string processId)
		{
			// Ordinal comparison, so the ID must match exactly, including case.
			if (!cannedProcessId.Equals(processId, StringComparison.Ordinal))
			{
				viewingSession.ReportError("MarkupBurnerDoesNotExist", 100);

				throw new EndUserException("Markup Burner not found", 404);
			}
		}
	}
}
