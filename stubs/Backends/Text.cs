// Stands in for the text service ("text-service" in the registry): a search context holds the text of a work file's
// pages, read from its local contents when the context is made (PDFs with PdfPig; raster pages have no text);
// cachedRecords answers the requested pages; search tasks and PII detectors are new process records of a known context.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using UglyToad.PdfPig;

static class Text
{
    // A context's pages (null when its document could not be read) and the input it was made from.
    class Context
    {
        public JObject Input;
        public List<JObject> Pages;
    }

    static readonly ConcurrentDictionary<string, Context> contexts = new ConcurrentDictionary<string, Context>();

    public static void AddRoutes()
    {
        Program.Route("POST", "/v2/searchContexts", CreateContext);
        Program.Route("GET", "/v2/searchContexts/(?<cid>[^/]+)", (r, m) => Known(m.Groups["cid"].Value, false) ?? Response.Json(ContextRecord(m.Groups["cid"].Value)));
        Program.Route("GET", "/v2/searchContexts/(?<cid>[^/]+)/cachedRecords", CachedRecords);
        Program.Route("POST", "/v2/searchTasks", NewProcess);
        Program.Route("POST", "/v2/piiDetectors", NewProcess);
    }

    static Response Error(string errorCode)
    {
        return Response.Json(new JObject { ["errorCode"] = errorCode }, 480, errorCode);
    }

    // Null when the context is known (and, if asked, usable), else the 480 answer.
    static Response Known(string contextId, bool usable)
    {
        Context context;
        if (contextId == null || !contexts.TryGetValue(contextId, out context))
            return Error("ResourceNotFound");
        return usable && context.Pages == null ? Error("ResourceNotUsable") : null;
    }

    static JObject ContextRecord(string contextId)
    {
        var context = contexts[contextId];
        var record = new JObject { ["contextId"] = contextId, ["input"] = context.Input, ["state"] = context.Pages == null ? "error" : "complete" };
        if (context.Pages == null)
            record["errorCode"] = "InternalError";
        return record;
    }

    static Response CreateContext(Request request, Match match)
    {
        var input = (JObject)request.Json["input"];
        var path = WorkFiles.Find((string)input["fileId"]);
        if (path == null)
            return Error("ResourceNotFound");
        var context = new Context { Input = input };
        try
        {
            context.Pages = Path.GetExtension(path).ToLowerInvariant() == ".pdf" ? PdfPages(path, (string)input["password"]) : RasterPages(path);
        }
        catch (Exception ex)
        {
            Console.WriteLine("Text of {0}: {1}", path, ex.Message);
        }
        var contextId = Guid.NewGuid().ToString("N");
        contexts[contextId] = context;
        return Response.Json(ContextRecord(contextId));
    }

    // Each page's text, one rectangle [x, y, width, height] per character (from the top left), and its size in points.
    static List<JObject> PdfPages(string path, string password)
    {
        var pages = new List<JObject>();
        using (var document = PdfDocument.Open(path, new ParsingOptions { Password = password ?? "" }))
            foreach (var page in document.GetPages())
            {
                var text = new StringBuilder();
                var rectangles = new JArray();
                foreach (var letter in page.Letters)
                    foreach (var c in letter.Value)
                    {
                        text.Append(c);
                        var box = letter.GlyphRectangle;
                        rectangles.Add(new JArray(box.Left, page.Height - box.Top, box.Width, box.Height));
                    }
                pages.Add(new JObject { ["number"] = page.Number - 1, ["text"] = text.ToString(), ["width"] = page.Width, ["height"] = page.Height, ["rectangles"] = rectangles });
            }
        return pages;
    }

    // A raster's pages (frames), without text, their size in pixels.
    static List<JObject> RasterPages(string path)
    {
        var pages = new List<JObject>();
        using (var image = Raster.Load(path))
        {
            int count = Raster.PageCount(image);
            for (int i = 0; i < count; i++)
            {
                if (count > 1)
                    image.SelectActiveFrame(Raster.Frames(image), i);
                pages.Add(new JObject { ["number"] = i, ["text"] = "", ["width"] = image.Width, ["height"] = image.Height, ["rectangles"] = new JArray() });
            }
        }
        return pages;
    }

    // pages=a-b (0-based): those of them the document has; past its end, with RequestedPagesOutOfRange and its page count.
    static Response CachedRecords(Request request, Match match)
    {
        var contextId = match.Groups["cid"].Value;
        var unknown = Known(contextId, true);
        if (unknown != null)
            return unknown;
        var pages = contexts[contextId].Pages;
        var range = request.Query["pages"].Split('-').Select(int.Parse).ToArray();
        var answer = new JObject { ["pages"] = new JArray(pages.Skip(range[0]).Take(range[1] - range[0] + 1)) };
        if (range[1] < pages.Count)
            return Response.Json(answer);
        answer["errorCode"] = "RequestedPagesOutOfRange";
        answer["errorDetails"] = new JObject { ["documentPageCount"] = pages.Count };
        return Response.Json(answer, 480, "RequestedPagesOutOfRange");
    }

    // A search task or PII detector of the context its input names: a new process, its input the request's
    // (the context id first).
    static Response NewProcess(Request request, Match match)
    {
        var input = request.Json["input"] as JObject;
        var contextId = input == null ? null : (string)input["contextId"];
        var unknown = Known(contextId, true);
        if (unknown != null)
            return unknown;
        var processInput = new JObject { ["contextId"] = contextId };
        foreach (var property in input.Properties().Where(p => p.Name != "contextId"))
            processInput.Add(property.Name, property.Value);
        return Response.Json(new JObject { ["processId"] = Guid.NewGuid().ToString("N"), ["state"] = "processing", ["input"] = processInput });
    }
}
