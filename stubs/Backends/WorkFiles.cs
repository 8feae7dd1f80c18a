// Stands in for the WorkFile service: each work file is a file "<fileId>.<extension>" in BackendsData/WorkFiles
// under this program's folder, on this machine's disk, which the server and the other stand-ins read as its localPath.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

static class WorkFiles
{
    static readonly string folder = Path.Combine(Program.DataFolder, "WorkFiles");

    public static void AddRoutes()
    {
        Directory.CreateDirectory(folder);
        Program.Route("POST", "/PCCIS/V1/WorkFile", Create);
        Program.Route("GET", "/PCCIS/V1/WorkFile/(?<id>[^/]+)", Get);
        Program.Route("POST", "/WFS/Private/getWorkFileInfo", (r, m) => Info(r.Data, false));
        Program.Route("POST", "/WFS/Private/makeWorkFileContentsAvailable", (r, m) => Info(r.Data, true));
        Program.Route("POST", "/WFS/Private/extendExpirationDateTime", (r, m) => Find((string)r.Data["workfileId"]) == null ? NotFound() : Response.Data(new JObject
        {
            ["workfileId"] = r.Data["workfileId"],
            ["expirationDateTime"] = DateTime.UtcNow.AddSeconds((int)r.Data["minimumSecondsAvailable"]).ToString("o")
        }));
        Program.Route("GET", "/WFS/Service/Current/Info", (r, m) => Response.Json(new JObject { ["name"] = "WorkFile", ["version"] = "stand-in", ["status"] = "running" }));
    }

    // Stores the bytes under a new id; the extension is the one given, and none is a bad request.
    public static string Store(byte[] contents, string extension)
    {
        var fileId = Guid.NewGuid().ToString("N");
        File.WriteAllBytes(Path.Combine(folder, fileId + "." + extension), contents);
        return fileId;
    }

    // The work file's path, or null when there is none of that id.
    public static string Find(string fileId)
    {
        return fileId == null || !Regex.IsMatch(fileId, "^[0-9a-f]{32}$") ? null : Directory.GetFiles(folder, fileId + ".*").FirstOrDefault();
    }

    static Response NotFound()
    {
        return Response.Json("{\"errorCode\":\"NotFound\"}", 404, "Not Found");
    }

    static Response Create(Request request, Match match)
    {
        var extension = request.Query["FileExtension"];
        if (string.IsNullOrEmpty(extension) || !Regex.IsMatch(extension, "^[A-Za-z0-9]+$"))
            return Response.Json("{\"errorCode\":\"InvalidFileExtension\"}", 400, "Bad Request");
        extension = extension.ToLowerInvariant();
        return Response.Json(new JObject { ["fileId"] = Store(request.Body, extension), ["fileExtension"] = extension });
    }

    static Response Get(Request request, Match match)
    {
        var path = Find(match.Groups["id"].Value);
        if (path == null)
            return NotFound();
        var bytes = File.ReadAllBytes(path);
        var response = new Response { ContentType = "application/octet-stream", Body = bytes };
        response.Headers["Content-Disposition"] = "attachment; filename=\"" + Path.GetFileName(path) + "\"";
        response.Headers["Accept-Ranges"] = "bytes";
        var range = Regex.Match(request.Headers["Range"] ?? "", @"^bytes=(?<from>\d*)-(?<to>\d*)$");
        if (range.Success && bytes.Length > 0)
        {
            long from, to = bytes.Length - 1;
            if (range.Groups["from"].Value == "")
                from = Math.Max(0, bytes.Length - long.Parse(range.Groups["to"].Value));
            else
            {
                from = long.Parse(range.Groups["from"].Value);
                if (range.Groups["to"].Value != "")
                    to = Math.Min(to, long.Parse(range.Groups["to"].Value));
            }
            if (from > to)
            {
                response.Headers["Content-Range"] = "bytes */" + bytes.Length;
                return new Response { Status = 416, Reason = "Range Not Satisfiable", Headers = response.Headers };
            }
            response.Status = 206;
            response.Reason = "Partial Content";
            response.Headers["Content-Range"] = string.Format("bytes {0}-{1}/{2}", from, to, bytes.Length);
            response.Body = bytes.Skip((int)from).Take((int)(to - from + 1)).ToArray();
        }
        return response;
    }

    // getWorkFileInfo, and makeWorkFileContentsAvailable, which also gives the file's local path.
    static Response Info(JObject data, bool withLocalPath)
    {
        var fileId = (string)data["workfileId"];
        var path = Find(fileId);
        if (path == null)
            return NotFound();
        var item = new JObject { ["fileId"] = fileId, ["path"] = Path.GetFileName(path), ["fileExtension"] = Path.GetExtension(path).TrimStart('.') };
        if (withLocalPath)
            item["localPath"] = path;
        return Response.Data(new JObject { ["primaryPath"] = Path.GetFileName(path), ["items"] = new JArray(item) });
    }
}
