// Stands in for the back-end services the viewing server (009/006) calls, as one program on this machine:
// the service registry (Consul-like health query) and the licensing service, which always refuses
// (isValid false), so the server runs in its evaluation mode.
// Start: mono Backends.exe [--port N] (default 18680); start the server with DRARIVAN_SERVICE_REGISTRY_PORT=N.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Net.Sockets;
using System.Threading;

static class Program
{
    static int port = 18680;

    // The services this program answers for, by their registry names.
    static readonly string[] services = { "licensing-service" };

    static int Main(string[] args)
    {
        for (int i = 0; i + 1 < args.Length; i++)
            if (args[i] == "--port")
                port = int.Parse(args[i + 1]);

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

    static void Serve(TcpClient client)
    {
        using (client)
        using (var stream = client.GetStream())
        {
            var reader = new StreamReader(stream, Encoding.ASCII);
            var requestLine = (reader.ReadLine() ?? "").Split(' ');
            if (requestLine.Length < 2)
                return;
            int contentLength = 0;
            for (var line = reader.ReadLine(); !string.IsNullOrEmpty(line); line = reader.ReadLine())
                if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                    contentLength = int.Parse(line.Substring(15).Trim());
            var requestBody = new char[contentLength];
            for (int read = 0; read < contentLength; )
                read += reader.Read(requestBody, read, contentLength - read);
            string method = requestLine[0], path = requestLine[1].Split('?')[0];
            Console.WriteLine("{0} {1}", method, requestLine[1]);

            int status;
            var body = Answer(method, path, out status);
            var bytes = Encoding.UTF8.GetBytes(body);
            var head = Encoding.ASCII.GetBytes(string.Format(
                "HTTP/1.1 {0} {1}\r\nContent-Type: application/json\r\nContent-Length: {2}\r\nConnection: close\r\n\r\n",
                status, status == 200 ? "OK" : "Not Found", bytes.Length));
            stream.Write(head, 0, head.Length);
            stream.Write(bytes, 0, bytes.Length);
        }
    }

    static string Answer(string method, string path, out int status)
    {
        status = 200;
        var registry = Regex.Match(path, "^/v1/health/service/(?<name>[^/]+)$");
        if (method == "GET" && registry.Success)
        {
            var name = registry.Groups["name"].Value;
            return Array.IndexOf(services, name) < 0 ? "[]" : string.Format(
                "[{{\"Node\":{{\"Node\":\"backends\",\"Address\":\"127.0.0.1\"}},\"Service\":{{\"ID\":\"{0}-1\",\"Service\":\"{0}\",\"Tags\":[],\"Address\":\"127.0.0.1\",\"Port\":{1}}},\"Checks\":[]}}]",
                name, port);
        }
        if (method == "POST" && path == "/LIC/isLicensed")
            return "{\"data\":{\"isValid\":false}}";
        if (method == "POST" && path == "/LIC/reportData")
            return "{}";
        status = 404;
        return "{\"errorCode\":\"NotFound\"}";
    }
}
