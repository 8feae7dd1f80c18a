/*
 * One work file entry in an info reply: its file id, path and file extension.
 */
using System.Text.Json.Serialization;

namespace MiveNia
{
    public class WorkFileServiceGetWorkFileInfoResponseDataItem
    {
        public string fileId { get; set; }
        public string path { get; set; }
        public string fileExtension { get; set; }
    }
}
