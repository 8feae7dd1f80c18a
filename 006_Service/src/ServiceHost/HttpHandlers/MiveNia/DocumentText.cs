/*
 * Text for each page of a document; the page list starts empty, and the error variant adds a code
 * and a description.
 */
using System.Collections.Generic;

namespace ServiceHost.HttpHandlers.MiveNia
{
	public class DocumentText
	{
		public List<PageText> pages { get; set; }

		public DocumentText()
		{
			this.pages = new List<PageText>();
		}
	}

	public class DocumentTextError : DocumentText
    {
		public int errorCode { get; set; }
		public string errorDescription { get; set; }
	}
}
