/*
 * Serializable error payload that carries a message and an optional stack trace under the wire
 * names msg and stackTrace.
 */
using System.Runtime.Serialization;

namespace MsOfficeConverter.Data
{
    [DataContract]
    public class ErrorResponse
    {
        private string _msg;
        private string _stackTrace;

        [DataMember(Name = "msg")]
        public string Message
        {
            get { return _msg; }
            private set { _msg = value; }
        }

        [DataMember(Name = "stackTrace")]
        public string StackTrace
        {
            get { return _stackTrace; }
            private set { _stackTrace = value; }
        }

        public ErrorResponse(string msg, string stackTrace)
        {
            Message = msg;
            // A null or empty trace leaves StackTrace null. Otherwise every BEL control character
            // (U+0007) is replaced with a space before the trace is stored.
            if (!string.IsNullOrEmpty(stackTrace))
            {
                StackTrace = stackTrace.Replace("\u0007", " ");
            }
        }
    }
}
