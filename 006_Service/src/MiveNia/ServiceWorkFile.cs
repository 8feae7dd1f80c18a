/*
 * Plain data holders for a request and its response about a workfile's contents, with no logic of
 * their own. Each payload class sits inside a wrapper class under a data property, so callers set
 * or read the inner object through that property. Fields only store and return what is assigned.
 */
namespace MiveNia
{
    public class WorkFileServiceMakeContentsAvailableResponseData {
        private string _workfileId;
        private string _localPath;
        public WorkFileServiceMakeContentsAvailableResponseData() { }
        /// <summary>
        /// Stays null until assigned.
        /// </summary>
        public string workfileId { get { return _workfileId; } set { _workfileId = value; } }
        public string localPath { get { return _localPath; } set { _localPath = value; } }
    }

    /// <summary>
    /// Starts with data null, so readers must check it before use.
    /// </summary>
    public class WorkFileServiceMakeContentsAvailableResponse {
        private WorkFileServiceMakeContentsAvailableResponseData _data;
        public WorkFileServiceMakeContentsAvailableResponse() { }
        public WorkFileServiceMakeContentsAvailableResponseData data { get { return _data; } set { _data = value; } }
    }

    public class WorkFileServiceMakeContentsAvailableRequestData {
        private string _workfileId;
        /// <summary>
        /// No range check: zero or negative values are stored unchanged.
        /// </summary>
        private int _minimumSecondsAvailable;
        public WorkFileServiceMakeContentsAvailableRequestData() { }
        public string workfileId { get { return _workfileId; } set { _workfileId = value; } }
        public int minimumSecondsAvailable { get { return _minimumSecondsAvailable; } set { _minimumSecondsAvailable = value; } }
    }

    /// <summary>
    /// Starts with data null until the payload is assigned.
    /// </summary>
    public class WorkFileServiceMakeContentsAvailableRequest {
        private WorkFileServiceMakeContentsAvailableRequestData _data;
        public WorkFileServiceMakeContentsAvailableRequest() { }
        public WorkFileServiceMakeContentsAvailableRequestData data { get { return _data; } set { _data = value; } }
    }
}
