/*
 * Plain data shapes for two work-file service calls: one fetches work-file info, the other asks
 * for a work file's contents to be kept available for at least a given number of seconds. Each
 * request or response wraps its payload in a `data` property. Response payloads hold `items` and a
 * `primaryPath`, and `Primary()` finds the item whose `path` matches that path.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MiveNia
{
    public class WorkFileServiceGetWorkFileInfoResponseData
    {
        /// <summary>
        /// Starts `items` as an empty list, so a newly built instance can be enumerated or added to
        /// without a null check.
        /// </summary>
        public WorkFileServiceGetWorkFileInfoResponseData()
        {
            this.items = new List<WorkFileServiceGetWorkFileInfoResponseDataItem>();
        }

        public string primaryPath { get; set; }

        public List<WorkFileServiceGetWorkFileInfoResponseDataItem> items { get; set; }
    }

    public class WorkFileServiceGetWorkFileInfoResponse
    {
        public WorkFileServiceGetWorkFileInfoResponseData data { get; set; }
    }

    public class WorkFileServiceMakeWorkFileContentsAvailableRequestData
    {
        public string workfileId { get; set; }
        /// <summary>
        /// Whole seconds, with no range check here, so zero or negative values pass through as set.
        /// </summary>
        public int minimumSecondsAvailable { get; set; }
    }


    public class WorkFileServiceMakeWorkFileContentsAvailableRequest
    {
        public WorkFileServiceMakeWorkFileContentsAvailableRequestData data { get; set; }
    }

    public class WorkFileServiceMakeWorkFileContentsAvailableResponseDataItem
    {
        public string fileId { get; set; }
        public string path { get; set; }
        public string localPath { get; set; }
        public string fileExtension { get; set; }
    }

    public class WorkFileServiceMakeWorkFileContentsAvailableResponseData
    {
        public WorkFileServiceMakeWorkFileContentsAvailableResponseData()
        {
            this.items = new List<WorkFileServiceMakeWorkFileContentsAvailableResponseDataItem>();
        }

        public string primaryPath { get; set; }

        public List<WorkFileServiceMakeWorkFileContentsAvailableResponseDataItem> items { get; set; }

        /// <summary>
        /// Matches on `path`, not `localPath`, using case-sensitive string equality. `Single`
        /// throws `InvalidOperationException` when no item or more than one item matches. For
        /// example, with item paths "a" and "b" and `primaryPath` "b", it returns the second item.
        /// </summary>
        public WorkFileServiceMakeWorkFileContentsAvailableResponseDataItem Primary()
        {
            return this.items.Single(x => x.path == this.primaryPath);
        }
    }

    public class WorkFileServiceMakeWorkFileContentsAvailableResponse
    {
        public WorkFileServiceMakeWorkFileContentsAvailableResponseData data { get; set; }
    }
}
