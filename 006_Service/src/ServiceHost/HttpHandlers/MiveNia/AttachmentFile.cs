/*
 * Pairs the name shown to users with the file name inside the extraction folder.
 */
namespace ServiceHost.HttpHandlers.MiveNia
{
	internal class AttachmentFile
	{
		public string displayName { get; set; }
		public string filename { get; set; }
	}
}
