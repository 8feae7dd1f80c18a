/*
 * Adds Logger extension methods that write structured lifecycle events for tasks and requests,
 * linking them through NLog's ScopeContext. BeginTask pushes a start time, a group id and a new
 * process-wide task number into the current scope, then logs a taskBegin event. GetTaskId, GetGid
 * and EndTask later read those scope values back, and EndTask turns the stored start time into a
 * duration. The request methods each log a single event marked by its own property. ReqInput and
 * EndRequest pass JSON bodies through FilterKeys with the static key list that AddToFilter
 * extends.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace CommonCode
{
    /// <summary>
    /// Extend Nlog, so that it can log TaskId on each log entry, and can log  entries indicating the beginning of a new Task or Request (connected to parent by it's TaskId).
    /// </summary>
    public static class NlogExtensions
    {
        /// <summary>
        /// Lock used on create taskId methods.
        /// </summary>
        private static Object mutex = new object();

        /// <summary>
        /// Tasks counter. Each task gets a unique number.
        /// Starting on service restart, this variable will start from 0 (won't kept previous state).
        /// Logs from all services running on the same machine will be combined from multiple nodes, so the final number gives unique reference to tasks.
        /// The value of taskIndex is bound in 253 which would approx. one task on every 1 moliseconds in around 285K years.
        /// </summary>
        private static long taskIndex = 0;

        /// <summary>
        /// Returns a unique number for this task (usually identifying the first thread).
        /// </summary>
        /// <returns></returns>
        private static long CreateTaskId()
        {
            // Every caller shares the counter, so the check, increment and read happen under one
            // lock. Without it, two threads could receive the same id.
            lock (mutex)
            {
                // When the counter reaches the limit it restarts at 0, and the increment below
                // makes the next id 1. So 0 is never handed out, and it stays free to mean "no
                // task" in GetTaskId and BeginTask.
                if (taskIndex >= 9007199254740992L)
                {
                    taskIndex = 0;
                }
                taskIndex++;
                return taskIndex;
            }
        }

        /// <summary>
        /// One generator shared by every CreateGid call.
        /// </summary>
        private static Random random = new Random();
        /// <summary>
        /// Returns a uniquestring for this request (usually identifying the first thread).
        /// </summary>
        /// <returns></returns>
        private static string CreateGid()
        {
            // 16 random bytes encode to 24 Base64 characters, and the last two are '=' padding.
            // Keeping the first 22 characters keeps all 128 bits and drops the padding.
            Byte[] b = new Byte[16];//allocate 128bits
            random.NextBytes(b);
            return Convert.ToBase64String(b).Substring(0, 22);//output a base64 string containing 128bits
        }

        /// <summary>
        /// Reads the task id that BeginTask pushed into the current scope, or returns 0 when no
        /// task has begun.
        /// </summary>
        public static long GetTaskId()
        {
            if (NLog.ScopeContext.TryGetProperty("taskid", out var taskId))
            {
                return (long)taskId;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// The same lookup for the group id, giving an empty string when none has been pushed.
        /// </summary>
        public static string GetGid()
        {
            if (NLog.ScopeContext.TryGetProperty("gid", out var gid))
            {
                return (string)gid;
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Text that ReqInput and EndRequest pass to FilterKeys together with the key list.
        /// </summary>
        private const string keyMask = "*****";
        /// <summary>
        /// Default keys to filter; AddToFilter appends to this list.
        /// </summary>
        static string[] keysToFilter = new[] { "password" };
        /// <summary>
        /// Concat builds a new array and the field is swapped to it. Duplicate keys are kept as
        /// given.
        /// </summary>
        public static void AddToFilter(string[] keys)
        {
            keysToFilter = keysToFilter.Concat(keys).ToArray();
        }
        public static void BeginTask(this Logger log,
                                     LogLevel level,
                                     string msg = null,
                                     long parentTaskId = 0,
                                     int parentProcessId = 0,
                                     string parentName = null,
                                     string parentGid = null,
                                     string reqMethod = null,
                                     string reqPath = null,
                                     int reqPort = 0)
        {
            // Whole milliseconds since a fixed epoch. EndTask uses the same epoch, so the two
            // values subtract to a duration in milliseconds.
            long startTime = (long)(DateTime.UtcNow - new DateTime(2013, 1, 1)).TotalMilliseconds;
            NLog.ScopeContext.PushProperty("startTime", startTime);

            // A non-empty parent group id is reused so that related tasks share one group;
            // otherwise a new random group id is created.
            if (!string.IsNullOrEmpty(parentGid))
            {
                NLog.ScopeContext.PushProperty("gid", parentGid);
            }
            else
            {
                NLog.ScopeContext.PushProperty("gid", CreateGid());
            }

            // Every BeginTask call gets a new task number, even when it inherits the group id.
            NLog.ScopeContext.PushProperty("taskid", CreateTaskId());

            var eventInfo = new LogEventInfo(level, "", string.IsNullOrEmpty(msg) ? "" : msg);
            eventInfo.Properties["taskBegin"] = "true";

            // Parent details are logged only for a non-zero parent task id. A missing pid falls
            // back to this process's id and a missing name to a fixed default. For example,
            // parentTaskId 42 with nothing else gives name = default, pid = current process,
            // taskid = 42.
            if (parentTaskId != 0)
            {
                parentProcessId = parentProcessId != 0 ? parentProcessId : Process.GetCurrentProcess().Id;
                parentName = !string.IsNullOrEmpty(parentName) ? parentName : "PCCIS";
                eventInfo.Properties["parentDetails"] = string.Format("{{ \"name\": \"{0}\", \"pid\": {1}, \"taskid\": {2} }}", parentName, parentProcessId, parentTaskId);
            }

            // Request details are attached only when a method is given. Path and port are
            // formatted as they are, so a null path appears as an empty quoted string.
            if (!string.IsNullOrEmpty(reqMethod))
            {
                eventInfo.Properties["reqAccepted"] = "true";
                eventInfo.Properties["reqDetails"] = string.Format("{{ \"method\": \"{0}\", \"path\": \"{1}\", \"port\": {2} }}", reqMethod, reqPath, reqPort);

            }

            log.Log(eventInfo);
        }

        public static void EndTask(this Logger log)
        {
            // Duration is the end time minus the start time that BeginTask pushed in this scope.
            // If no start time is found, start equals end and the duration is 0.
            long endTime = (long)(DateTime.UtcNow - new DateTime(2013, 1, 1)).TotalMilliseconds;


            long startTime = endTime;
            if (NLog.ScopeContext.TryGetProperty("startTime", out var startTimeProp))
            {
                startTime = (long)startTimeProp;
            }

            var eventInfo = new LogEventInfo(LogLevel.Info, "", "");
            eventInfo.Properties["taskEnd"] = "true";
            eventInfo.Properties["duration"] = endTime - startTime;

            log.Log(eventInfo);
        }

        // Used when the Request is a call from service outbound
        public static void BeginRequest(this Logger log,
                                     string reqMethod,
                                     string reqPath,
                                     int reqPort,
                                     string serviceName = null)

        {
            // The message is "InternalRequest", with the service name in parentheses when one is
            // given, e.g. "InternalRequest (search)".
            var msg = new StringBuilder("InternalRequest");
            if (!string.IsNullOrEmpty(serviceName))
            {
                msg.AppendFormat(" ({0})", serviceName);
            }
            var eventInfo = new LogEventInfo(LogLevel.Info, "", msg.ToString());
            eventInfo.Properties["reqBegin"] = "true";
            eventInfo.Properties["reqDetails"] = string.Format("{{ \"method\": \"{0}\", \"path\": \"{1}\", \"port\": {2} }}", reqMethod, reqPath, reqPort);

            log.Log(eventInfo);
        }

        public static void ReqInput(this Logger log, NameValueCollection queryString)
        {
            // The query string becomes a JSON object mapping each key to its value. It then goes
            // through the string overload, so it gets the same key filtering.
            string str = JsonConvert.SerializeObject(
                    queryString.AllKeys.ToDictionary(k => k, k => queryString[k]));
            log.ReqInput(str);
        }
        public static void ReqInput(this Logger log, string reqBody)
        {
            var eventInfo = new LogEventInfo(LogLevel.Info, "", "");
            string s;
            try
            {
                // Parsing as a JObject lets FilterKeys run over the body. A body that is not a
                // JSON object throws here and falls to the catch below.
                var reqObj = JObject.Parse(reqBody);
                reqObj.FilterKeys(keysToFilter, keyMask);
                // When the body has a "data" object, only that part is logged; otherwise the whole
                // object is. Raw line breaks are escaped so the value stays on one line.
                if (reqObj.SelectToken("data") is JObject dataObj)
                {
                    s = JsonConvert.SerializeObject(dataObj)
                                   .Replace("\n", "\\n")
                                   .Replace("\r", "\\r");
                }
                else
                {
                    s = JsonConvert.SerializeObject(reqObj)
                                   .Replace("\n", "\\n")
                                   .Replace("\r", "\\r");
                }
            }
            catch
            {
                // A non-JSON body is logged as a quoted string with line breaks escaped and double
                // quotes removed. For example, the body a"b is logged as "ab".
                s = $"\"{reqBody.Replace("\n", "\\n").Replace("\r", "\\r").Replace("\"", "")}\"";
            }
            eventInfo.Properties["reqInputDetails"] = s;

            log.Log(eventInfo);
        }

        public static void ResSent(this Logger log)
        {
            var eventInfo = new LogEventInfo(LogLevel.Info, "", "");
            eventInfo.Properties["resSent"] = "true";
            log.Log(eventInfo);
        }

        public static void EndRequest(this Logger log, string responseBody = null, bool logBody = true)
        {
            var eventInfo = new LogEventInfo(LogLevel.Info, "", "");

            // Three cases: an empty body logs a null detail, logBody true logs the filtered
            // content, and logBody false logs only the body length.
            if (string.IsNullOrEmpty(responseBody))
            {
                eventInfo.Properties["resOutputDetails"] = null;
            }
            else if (logBody)
            {
                string s = null;
                try
                {
                    var resObj = JObject.Parse(responseBody);
                    resObj.FilterKeys(keysToFilter, keyMask);
                    s = JsonConvert.SerializeObject(resObj);
                }
                catch
                {
                    s = responseBody;
                }
                // Bodies under 256 characters are logged whole. Longer ones log their length plus
                // the first and last 120 characters; a 1000-character body keeps characters 0–119
                // and 880–999.
                if (s.Length < 256)
                {
                    eventInfo.Properties["resOutputDetails"] = s;
                }
                else
                {
                    eventInfo.Properties["resOutputDetails"] = JsonConvert.SerializeObject(new Dictionary<string, object>
                    {
                        { "length", s.Length },
                        { "abridged_body", $"'{s.Substring(0, 120)}' ... '{s.Substring(s.Length - 120)}'" }
                    });
                }
            }
            else
            {
                eventInfo.Properties["resOutputDetails"] = JsonConvert.SerializeObject(new Dictionary<string, object> { { "length", responseBody.Length } });
            }

            eventInfo.Properties["reqEnd"] = "true";

            log.Log(eventInfo);
        }
    }
}
