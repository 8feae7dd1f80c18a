/*
 * Two reply shapes for creating a work file: an error code alone, or a file id with its extension.
 */
using System.Text.Json.Serialization;

namespace MiveNia
{
    public class WorkFileServiceCreateWorkFileErrorResponse
    {
        public string errorCode;
    }

    public class WorkFileServiceCreateWorkFileResponse
    {
        public string fileId;
        public string fileExtension;
    }
}
