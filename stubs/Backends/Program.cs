// Stands in for the back-end services the viewing server (009/006) calls, as one program on this machine:
// the service registry (Consul-like health query, every name pointing at this program), the licensing service,
// which always refuses (isValid false), so the server runs in its evaluation mode, the WorkFile service
// (WorkFiles.cs), error reporting, the public-request service, the converters (Raster.cs, Pdf.cs, Documents.cs,
// DocumentConversion.cs) and the text service (Text.cs).
// Start: mono Backends.exe [--port N] (default 18680); start the server with DRARIVAN_SERVICE_REGISTRY_PORT=N.
// The configured *ServicerUri services are reached under their prefix (e.g. http://127.0.0.1:N/WFS/Private/...).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Net.Sockets;
using System.Threading;
using System.Web;
using Newtonsoft.Json.Linq;

// One request as this program reads it off the socket.
class Request
{
    public string Method, Path, QueryString;
    public NameValueCollection Query, Headers = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
    public byte[] Body;

    public JObject Json { get { return JObject.Parse(Encoding.UTF8.GetString(Body)); } }
    public JObject Data { get { return (JObject)Json["data"]; } }
}

// The answer to a request.
class Response
{
    public int Status = 200;
    public string Reason;
    public string ContentType = "application/json";
    public NameValueCollection Headers = new NameValueCollection();
    public byte[] Body = new byte[0];

    public static Response Json(object value, int status = 200, string reason = null)
    {
        return new Response { Status = status, Reason = reason, Body = Encoding.UTF8.GetBytes(value is JToken ? ((JToken)value).ToString(Newtonsoft.Json.Formatting.None) : value.ToString()) };
    }

    public static Response Data(JObject data) { return Json(new JObject { ["data"] = data }); }
}

static class Program
{
    public static int port = 18680;

    // The folder the stand-ins keep their files in, under the program's folder.
    public static readonly string DataFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BackendsData");

    // Each service's handler, by method and path pattern; the first match answers.
    static readonly List<Tuple<string, Regex, Func<Request, Match, Response>>> routes = new List<Tuple<string, Regex, Func<Request, Match, Response>>>();

    public static void Route(string method, string pattern, Func<Request, Match, Response> handler)
    {
        routes.Add(Tuple.Create(method, new Regex("^" + pattern + "$"), handler));
    }

    static int Main(string[] args)
    {
        for (int i = 0; i + 1 < args.Length; i++)
            if (args[i] == "--port")
                port = int.Parse(args[i + 1]);

        // Every service name gets one entry, at this program's address and port, unlike Consul,
        // which answers a name with no registered service with an empty array.
        Route("GET", "/v1/health/service/(?<name>[^/]+)", (r, m) => Response.Json(string.Format(
            "[{{\"Node\":{{\"Node\":\"backends\",\"Address\":\"127.0.0.1\"}},\"Service\":{{\"ID\":\"{0}-1\",\"Service\":\"{0}\",\"Tags\":[],\"Address\":\"127.0.0.1\",\"Port\":{1}}},\"Checks\":[]}}]",
            m.Groups["name"].Value, port)));
        Route("POST", "/LIC/isLicensed", (r, m) => Response.Json("{\"data\":{\"isValid\":false}}"));
        Route("POST", "/LIC/reportData", (r, m) => Response.Json("{}"));
        Route("POST", "/ERS/error", (r, m) => Report("error", r));
        Route("POST", "/ERS/relation", (r, m) => Report("relation", r));
        Route("POST", "/public-request-service/external/GET/(?<scheme>[^/]+)/(?<rest>.*)", PublicGet);
        WorkFiles.AddRoutes();
        Raster.AddRoutes();
        Pdf.AddRoutes();
        Documents.AddRoutes();
        DocumentConversion.AddRoutes();
        Text.AddRoutes();

        // A plain TCP listener: the server's licence request is a POST with no body and no Content-Length,
        // which Mono's HttpListener refuses (411).
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine("Back-end stand-ins listening on http://127.0.0.1:{0}/", port);
        while (true)
        {
            var client = listener.AcceptTcpClient();
            ThreadPool.QueueUserWorkItem(_ => Serve(client));
        }
    }

    static string ReadLine(Stream stream)
    {
        var line = new StringBuilder();
        for (int b = stream.ReadByte(); b >= 0 && b != '\n'; b = stream.ReadByte())
            if (b != '\r')
                line.Append((char)b);
        return line.ToString();
    }

    static byte[] ReadBytes(Stream stream, int count)
    {
        var bytes = new byte[count];
        for (int read = 0, n; read < count; read += n)
            if ((n = stream.Read(bytes, read, count - read)) == 0)
                throw new EndOfStreamException();
        return bytes;
    }

    static void Serve(TcpClient client)
    {
        using (client)
        using (var stream = client.GetStream())
        {
            var requestLine = ReadLine(stream).Split(' ');
            if (requestLine.Length < 2)
                return;
            var target = requestLine[1].Split(new[] { '?' }, 2);
            var request = new Request { Method = requestLine[0], Path = Uri.UnescapeDataString(target[0]), QueryString = target.Length > 1 ? "?" + target[1] : "" };
            request.Query = HttpUtility.ParseQueryString(request.QueryString);
            for (var line = ReadLine(stream); line != ""; line = ReadLine(stream))
            {
                int colon = line.IndexOf(':');
                request.Headers.Add(line.Substring(0, colon), line.Substring(colon + 1).Trim());
            }
            if (request.Headers["Expect"] == "100-continue")
            {
                var go = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                stream.Write(go, 0, go.Length);
            }
            var body = new MemoryStream();
            if (request.Headers["Transfer-Encoding"] == "chunked")
            {
                for (int size; (size = Convert.ToInt32(ReadLine(stream).Split(';')[0], 16)) > 0; ReadLine(stream))
                    body.Write(ReadBytes(stream, size), 0, size);
                while (ReadLine(stream) != "") { }
            }
            else if (request.Headers["Content-Length"] != null)
                body.Write(ReadBytes(stream, int.Parse(request.Headers["Content-Length"])), 0, int.Parse(request.Headers["Content-Length"]));
            request.Body = body.ToArray();
            Console.WriteLine("{0} {1}", request.Method, requestLine[1]);

            Response response;
            try
            {
                response = Answer(request);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                response = Response.Json(new JObject { ["errorCode"] = "InternalError", ["message"] = ex.Message }, 580, "InternalError");
            }
            var head = new StringBuilder();
            head.AppendFormat("HTTP/1.1 {0} {1}\r\nContent-Type: {2}\r\nContent-Length: {3}\r\nConnection: close\r\n",
                response.Status, response.Reason ?? (response.Status < 300 ? "OK" : "Error"), response.ContentType, response.Body.Length);
            foreach (string key in response.Headers)
                head.AppendFormat("{0}: {1}\r\n", key, response.Headers[key]);
            var headBytes = Encoding.ASCII.GetBytes(head.Append("\r\n").ToString());
            stream.Write(headBytes, 0, headBytes.Length);
            stream.Write(response.Body, 0, response.Body.Length);
        }
    }

    static Response Answer(Request request)
    {
        foreach (var route in routes)
        {
            var match = route.Item2.Match(request.Path);
            if (route.Item1 == request.Method && match.Success)
                return route.Item3(request, match);
        }
        return Response.Json("{\"errorCode\":\"NotFound\"}", 404, "Not Found");
    }

    // Error reporting: the report is logged and given an id.
    static Response Report(string kind, Request request)
    {
        Console.WriteLine("{0} report: {1}", kind, Encoding.UTF8.GetString(request.Body));
        return Response.Data(new JObject { [kind + "Id"] = Guid.NewGuid().ToString("N") });
    }

    // The public-request service: fetches the given URL itself and answers its bytes, or 580 when it can't.
    static Response PublicGet(Request request, Match match)
    {
        var url = match.Groups["scheme"].Value + "://" + match.Groups["rest"].Value + request.QueryString;
        try
        {
            using (var client = new WebClient())
                return new Response { ContentType = "application/octet-stream", Body = client.DownloadData(url) };
        }
        catch (WebException ex)
        {
            Console.WriteLine("GET {0}: {1}", url, ex.Message);
            return Response.Json(new JObject { ["errorCode"] = "InternalError" }, 580, "InternalError");
        }
    }
}
