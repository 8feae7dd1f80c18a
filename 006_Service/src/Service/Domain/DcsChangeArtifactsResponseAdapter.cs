/*
 * Turns an array of conversion change artifacts into one JSON string per artifact, ordered by
 * changeIndex. Artifacts that carry a status or error code become a small error object. Those with
 * no content become a 580 InternalError object. The rest are serialized with their pageIndex field
 * renamed to endPageIndex.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;

namespace Service.Domain
{
    internal class DcsChangeArtifactsResponseAdapter
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        public static string[] AdaptResponse(DocumentConversionArtifact[] dcsChangeArtifacts)
        {
            // An empty input array gives an empty result.
            string[] adaptedChanges = new string[dcsChangeArtifacts.Length];
            // Sorting happens in place, so the caller's array is reordered too, and index i of the
            // result matches the sorted order.
            SortChangeArtifacts(dcsChangeArtifacts);
            for(int i = 0; i < adaptedChanges.Length; i++)
            {
                var dcsChange = dcsChangeArtifacts[i];
                // Any status or error reported for the artifact takes priority over its content.
                if (dcsChange.statusCode != null || dcsChange.errorCode != null)
                {
                    adaptedChanges[i] = string.Format("{{\"statusCode\":{0},\"errorCode\":\"{1}\"}}", dcsChange.statusCode, dcsChange.errorCode);
                    continue;
                }
                if (dcsChange.content == null)
                {
                    adaptedChanges[i] = string.Format("{{\"statusCode\":{0},\"errorCode\":\"{1}\"}}", 580, "InternalError");
                    continue;
                }
                string changeJson = JsonConvert.SerializeObject(dcsChange.content);
                adaptedChanges[i] = ReplacePageIndexWithEndPageIndex(changeJson);

            }
            return adaptedChanges;
        }

        private static string ReplacePageIndexWithEndPageIndex(string changeJson)
        {
            JObject jObj = JObject.Parse(changeJson);
            // Copies the value under the new name, then drops the old property. For example,
            // {"pageIndex":4,"a":1} becomes {"a":1,"endPageIndex":4}.
            jObj["endPageIndex"] = jObj["pageIndex"];
            jObj.Property("pageIndex").Remove();
            return jObj.ToString(Formatting.None);
        }

        private static void SortChangeArtifacts(DocumentConversionArtifact[] dcsChangeArtifacts)
        {
            Array.Sort(dcsChangeArtifacts, delegate (DocumentConversionArtifact ar1, DocumentConversionArtifact ar2)
            {
                // Artifacts without a changeIndex sort ahead of all indexed ones; indexed ones
                // follow in ascending order.
                if (ar1.changeIndex == null && ar2.changeIndex == null) return 0;
                else if (ar1.changeIndex == null) return -1;
                else if (ar2.changeIndex == null) return 1;
                else if (ar1.changeIndex == ar2.changeIndex) return 0;
                else if (ar1.changeIndex > ar2.changeIndex) return 1;
                else return -1;
            });
        }
    }
}
