// Stands in for the document conversion service ("document-conversion-service" in the registry), which turns Office
// documents into one-page PDFs. A context names its source work file; its pages are counted from the document, read
// with DocumentFormat.OpenXml (stubs/MSOStandIn/OpenXmlPages.cs, shared with 005's stand-in Office): a .txt by lines (LinesPerPage a page), a .docx by its explicit page breaks, an .xlsx by
// its sheets (one page each, with their names), a .pptx by its slides. The "pagecount" artifact answers the count (and
// the sheets); a "pdf" artifact is the requested page's text written at "path" as a one-page PDF
// (stubs/OfficeStandIn/StandInPdf.cs, shared with the stand-in Offices).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using MSOStandIn;
using Newtonsoft.Json.Linq;

static class DocumentConversion
{
    // As many lines as StandInPdf fits on its page.
    const int LinesPerPage = 48;

    // Each context's source work file id.
    static readonly ConcurrentDictionary<string, string> contexts = new ConcurrentDictionary<string, string>();

    public static void AddRoutes()
    {
        Program.Route("POST", "/document-conversion-service/createContext", CreateContext);
        Program.Route("POST", "/document-conversion-service/getCompletedArtifacts", GetCompletedArtifacts);
    }

    static Response CreateContext(Request request, Match match)
    {
        var fileId = (string)request.Data.SelectToken("operation.sourceDocuments[0].fileId");
        if (WorkFiles.Find(fileId) == null)
            return Response.Json(new JObject { ["data"] = new JObject { ["errorCode"] = "NotFound" } }, 404, "Not Found");
        var contextId = Guid.NewGuid().ToString("N");
        contexts[contextId] = fileId;
        return Response.Data(new JObject { ["contextId"] = contextId });
    }

    static Response GetCompletedArtifacts(Request request, Match match)
    {
        string fileId;
        if (!contexts.TryGetValue((string)request.Data["contextId"] ?? "", out fileId))
            return Response.Json(new JObject { ["data"] = new JObject { ["errorCode"] = "NotFound" } }, 404, "Not Found");
        var names = new List<string>();
        var pages = Pages(WorkFiles.Find(fileId), names);
        var artifacts = new JArray();
        foreach (JObject requested in request.Data["requestedArtifacts"])
        {
            var type = (string)requested["type"];
            var artifact = new JObject { ["type"] = type };
            if (type == "pagecount")
            {
                var content = new JObject { ["pageCount"] = pages.Count };
                if (names.Count > 0)
                    content["sheets"] = new JArray(names.Select((name, i) => new JObject { ["name"] = name, ["firstPageIndex"] = i, ["pageCount"] = 1 }));
                artifact["content"] = content;
            }
            else if (type != "pdf")
                throw new NotSupportedException("The stand-in makes no " + type + " artifacts");
            else if ((int)requested["startSourcePageIndex"] < pages.Count)
            {
                var path = (string)requested["path"];
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                OfficeStandIn.StandInPdf.Write(path, new[] { pages[(int)requested["startSourcePageIndex"]] });
                artifact["content"] = new JObject { ["path"] = path };
            }
            else
            {
                artifact["statusCode"] = 480;
                artifact["errorCode"] = "RequestedPagesOutOfRange";
            }
            artifacts.Add(artifact);
        }
        return Response.Data(new JObject { ["artifacts"] = artifacts });
    }

    // The document's pages, each its lines of text; a workbook's sheet names are added to "sheets".
    static List<IList<string>> Pages(string path, List<string> sheets)
    {
        var pages = new List<IList<string>>();
        switch (Path.GetExtension(path).ToLowerInvariant())
        {
            case ".txt":
                var lines = File.ReadAllLines(path);
                for (int i = 0; i < Math.Max(1, lines.Length); i += LinesPerPage)
                    pages.Add(lines.Skip(i).Take(LinesPerPage).ToList());
                break;
            case ".docx":
                pages.AddRange(OpenXmlPages.Word(path));
                break;
            case ".xlsx":
                pages.AddRange(OpenXmlPages.Excel(path, sheets));
                break;
            case ".pptx":
                pages.AddRange(OpenXmlPages.PowerPoint(path));
                break;
            default:
                throw new NotSupportedException("The stand-in reads .txt, .docx, .xlsx and .pptx documents, not " + Path.GetFileName(path));
        }
        return pages;
    }
}
