/*
 * Request body naming one work file by id, wrapped in a data object.
 */
using System.Text.Json.Serialization;

namespace MiveNia
{
    public class WorkFileServiceGetWorkFileInfoRequestData
    {
        public string workfileId { get; set; }
    }

    public class WorkFileServiceGetWorkFileInfoRequest
    {
        public WorkFileServiceGetWorkFileInfoRequestData data { get; set; }
    }
}
