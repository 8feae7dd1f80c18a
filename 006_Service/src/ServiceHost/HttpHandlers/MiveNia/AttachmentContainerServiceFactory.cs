/*
 * Picks an attachment container service by file extension: msg and eml resolve the email service,
 * pdf resolves the portfolio service, both by name from the shared kernel, and any other extension
 * yields null.
 */
using Ninject;

namespace ServiceHost.HttpHandlers.MiveNia
{
	internal class AttachmentContainerServiceFactory : IAttachmentContainerServiceFactory
	{
		public IAttachmentContainerService Create(string documentFileExtension)
		{
			switch (documentFileExtension.ToLower())
			{
				case "msg":
				case "eml":
					return PccHandler.Kernel.Get<IAttachmentContainerService>(EmailContainerService.containerType);
				case "pdf":
					return PccHandler.Kernel.Get<IAttachmentContainerService>(PdfPortfolioContainerService.containerType);
				default:
					return null;
			}
		}
	}
}
