/*
 * JSON shape of an attachment list: its entries, a status ("complete", "pending" or "error" in
 * this code), and abort details that are left out of the JSON when null.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace ServiceHost.HttpHandlers.MiveNia
{
	public class Attachments
	{
		public List<Attachment> attachments { get; set; }

		public string status { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public DocumentAbortedNotificationParameters abortParameters { get; set; }

		public Attachments()
		{
			attachments = new List<Attachment>();
		}
	}
}
