using NLog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Service.Domain
{
    internal class TextServiceResponseAdapter
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public static string AdaptResponse(int requestedStartPage, int requestedEndPage, string textServiceResponseString, string serverSideSearch)
        {
            // Invalid JSON makes Parse throw before any adaptation happens.
            var responseObject = Newtonsoft.Json.Linq.JObject.Parse(textServiceResponseString);
            // Only the resource-not-usable code and "InternalError" abort. Any other top-level
            // error code continues through the adaptation below.
            ThrowOnFatalError(responseObject);

            // This must run before AdaptExistingPages, which removes the top-level errorCode and
            // errorDetails this step reads.
            int[] missingPageIndices = GetMissingPageList(responseObject, requestedStartPage, requestedEndPage);

            AdaptExistingPages(responseObject);

            // Error pages are appended after adaptation, so they already use the final numeric
            // errorCode of 1.
            AddMissingPageErrors(responseObject, missingPageIndices);

            // The comparison is exact and case-sensitive. Null or any other value gets the legacy
            // fields.
            if (serverSideSearch != "enabled")
            {
                AddLegacyProperties(responseObject);
            }

            return responseObject.ToString(Newtonsoft.Json.Formatting.None);
        }

        private static void ThrowOnFatalError(Newtonsoft.Json.Linq.JObject responseObject)
        {
            Newtonsoft.Json.Linq.JToken errorCode = responseObject["errorCode"];
            if (responseObject["errorCode"] != null)
            {
                string errorCodeString = (string)errorCode;
                if (errorCodeString == ResourceNotUsableException.ErrorCode)
                {
                    throw new ResourceNotUsableException($"text-service error, errorCode = '{errorCodeString}'");
                }
                else if (errorCodeString == "InternalError")
                {
                    throw new Exception($"text-service error, errorCode = '{errorCodeString}'");
                }
            }
        }

        // The text service can return errors that indicate a problem processing particular pages or the entire document. Here,
        // we adapt those error messages to ensure compatibility with the PCCIS API.
        private static void AdaptExistingPages(Newtonsoft.Json.Linq.JObject responseObject)
        {
            if (responseObject["pages"] != null)
            {
                foreach (var page in responseObject["pages"])
                {
                    if (page["errorCode"] != null)
                    {
                        // Page error, replace any inconsistent responses:
                        // Ensure error has an error description - if not, then attempt to create a meaningful response based on the error code
                        // Ensure errorCode and errorDescription are in the required format
                        // Ensure we don't return any other fields as they may be inconsistent or return improper types (ex: [] instead of "")
                        if ((string)page["errorCode"] == "CouldNotGetPageData")
                        {
                            page["errorDescription"] = "No page data was found.";
                        }
                        else
                        {
                            // Replace the error description no matter what as the old system service does not match what is
                            // specified in the API docs
                            page["errorDescription"] = "";
                        }

                        // The numeric code 1 replaces every page-level error code. Only the
                        // description keeps a trace of the original code.
                        page["errorCode"] = 1;

                        // RemoveFields recurses, so these names are also stripped from any nested
                        // objects inside the page.
                        RemoveFields(page, new String[] { "width", "height", "rectangles", "markup" });
                    }
                    else
                    {
                        RemoveFields(page, new String[] { "errorCode", "errorDescription" });
                    }
                }
            }

            // Reaching here with an errorCode means it was not fatal. The whole-request error is
            // dropped, and an empty pages array guarantees callers always get one.
            if (responseObject["errorCode"] != null)
            {
                // The entire request errored out.
                responseObject.Remove("errorCode");
                responseObject.Remove("errorDetails");

                if (responseObject["pages"] == null)
                {
                    responseObject["pages"] = new Newtonsoft.Json.Linq.JArray();
                }
            }
        }

        private static int[] GetMissingPageList(Newtonsoft.Json.Linq.JObject responseObject, int pageStart, int pageEnd)
        {
            var returnedPages = new HashSet<int>();
            var requestedPageIndices = new List<int>();
            var pageStartInRange = false;
            // Missing pages are reported only for this error code, and only when documentPageCount
            // is present. Every other response yields an empty list.
            if (responseObject["errorCode"] != null && (string)responseObject["errorCode"] == "RequestedPagesOutOfRange")
            {
                if (responseObject["errorDetails"] != null && responseObject["errorDetails"]["documentPageCount"] != null)
                {
                    if (pageStart < (int)responseObject["errorDetails"]["documentPageCount"])
                    {
                        // If the start of the request was within page count range but the end of the request was not
                        // The text service reports "RequestedPagesOutOfRange" unlike image service that just skips returning missing pages
                        // Need to report missing pages up to the end of the document if the start of the request is in range ONLY
                        pageStartInRange = true;
                    }

                    if (responseObject["pages"] != null)
                    {
                        foreach (var page in responseObject["pages"])
                        {
                            returnedPages.Add((int)page["number"]);
                        }
                    }

                    // This skips only when the start is in range but no pages came back. Example:
                    // with range 3 to 6, a page count of 5 and pages 3 and 4 returned, pages 5 and
                    // 6 are reported missing. If the start is past the count, every requested page
                    // not returned is listed.
                    if ((pageStartInRange && returnedPages.Any()) || !pageStartInRange)
                    {
                        // For some reason if images are requested outside the range of the document the pages array contains the pages originally requested
                        // but none of the pages are actually available in the document, so we ignore to match old system service output
                        for (var i = pageStart; i <= pageEnd; i++)
                        {
                            if (!returnedPages.Contains(i))
                            {
                                requestedPageIndices.Add(i);
                            }
                        }
                    }
                }
            }

            return requestedPageIndices.ToArray();
        }

        private static void AddMissingPageErrors(Newtonsoft.Json.Linq.JObject responseObject, int[] missingPageIndices)
        {
            if (missingPageIndices.Length > 0)
            {
                Newtonsoft.Json.Linq.JArray pages;
                if (responseObject["pages"] == null)
                {
                    pages = new Newtonsoft.Json.Linq.JArray();
                    responseObject["pages"] = pages;
                }
                else
                {
                    // A "pages" value that is not an array makes this cast throw
                    // InvalidCastException.
                    pages = (Newtonsoft.Json.Linq.JArray)responseObject["pages"];
                }

                foreach (int index in missingPageIndices)
                {
                    Newtonsoft.Json.Linq.JToken errorPage = new Newtonsoft.Json.Linq.JObject();
                    pages.Add(errorPage);
                    errorPage["number"] = index;
                    errorPage["errorCode"] = 1;
                    errorPage["errorDescription"] = "No page data was found.";
                }
            }
        }

        private static void RemoveFields(Newtonsoft.Json.Linq.JToken token, string[] fields)
        {
            var container = token as Newtonsoft.Json.Linq.JContainer;
            if (container == null)
            {
                return;
            }

            // Removals are collected first because removing a property while enumerating Children
            // would invalidate the enumeration.
            var removeList = new List<Newtonsoft.Json.Linq.JToken>();
            foreach (var el in container.Children())
            {
                if (el is Newtonsoft.Json.Linq.JProperty p)
                {
                    if (fields.Contains(p.Name))
                    {
                        removeList.Add(el);
                    }
                }

                RemoveFields(el, fields);
            }

            foreach (var el in removeList)
            {
                el.Remove();
            }
        }

        private static void AddLegacyProperties(Newtonsoft.Json.Linq.JObject responseObject)
        {
            if (responseObject["pages"] != null)
            {
                foreach (var page in responseObject["pages"])
                {
                    // Page error, replace any inconsistent responses:
                    // Old PCCIS: All pages specified in request returned, errors (except Invalid Password) are due to not getting page data from AMF
                    // Old TS: Some pages specified in request missing, other errors are reported on: Invalid Page Number, Invalid Password, Internal Error
                    // Alter new TS response to try to match these expectations
                    if (page["width"] == null)
                    {
                        // Legacy clients expect every field on every page, so absent ones get
                        // empty or zero defaults.
                        page["width"] = 0d;
                    }

                    if (page["height"] == null)
                    {
                        page["height"] = 0d;
                    }

                    if (page["text"] == null)
                    {
                        page["text"] = "";
                    }

                    if (page["rectangles"] == null)
                    {
                        page["rectangles"] = new Newtonsoft.Json.Linq.JArray();
                    }

                    if (page["markup"] == null)
                    {
                        page["markup"] = new Newtonsoft.Json.Linq.JArray();
                    }

                    if (page["errorCode"] != null)
                    {
                        // Legacy output carries the error code as the string "1", not the number
                        // that AdaptExistingPages writes.
                        page["errorCode"] = "1";
                    }
                }
            }
        }
    }
}
