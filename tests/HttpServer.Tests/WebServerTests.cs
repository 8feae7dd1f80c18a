using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using HttpServer.Domain;
using HttpServer.Infrastructure;
using MySystem.Web;
using Xunit;

public class WebServerTests
{
    class Config : IHttpServerConfig
    {
        public List<string> HostUrls { get; set; }
        public int MaxUrlLength { get; set; } = 500;
        public int ExecutionTimeout { get; set; } = 60;
        public int MaxWorkerThreads { get; set; } = 100;
        public string LogLevel => "Debug";
        public void LoadConfig(string configPath) { }
    }

    class NullLogger : ILogger
    {
        public void Debug(string format, params object[] arg) { }
        public void Info(string format, params object[] arg) { }
        public void Warning(string format, params object[] arg) { }
        public void Error(string format, params object[] arg) { }
        public void Failure(string format, params object[] arg) { }
    }

    class Handler : IHttpHandlerBase, IHttpHandlerBaseFactory
    {
        public Action<HttpContextBase> Process;
        public int Timeouts;
        public IHttpHandlerBase CreateHttpHandler() => this;
        public void ProcessRequest(HttpContextBase context) => Process(context);
        public void OnExecutionTimeout() => Interlocked.Increment(ref Timeouts);
    }

    class Reply
    {
        public int Status; public string Description; public WebHeaderCollection Headers; public string Body;
    }

    static Reply Run(Handler handler, Func<string, Reply> client, int executionTimeout = 60, int maxWorkerThreads = 100)
    {
        var tcp = new TcpListener(IPAddress.Loopback, 0);
        tcp.Start();
        int port = ((IPEndPoint)tcp.LocalEndpoint).Port;
        tcp.Stop();
        var config = new Config { HostUrls = new List<string> { $"http://localhost:{port}/" }, ExecutionTimeout = executionTimeout, MaxWorkerThreads = maxWorkerThreads };
        using (var server = new WebServer(new NullLogger(), config.HostUrls))
        {
            server.RequestReceived += (s, e) => new HttpListenerHandler(new NullLogger(), config, handler).ProcessRequest(e.Gid, e.Context);
            server.Start(config.MaxWorkerThreads);
            try { return client($"http://localhost:{port}"); }
            finally { server.Stop(); }
        }
    }

    static Reply Send(string url, string method = "GET", string body = null, Dictionary<string, string> headers = null)
    {
        var request = (HttpWebRequest)WebRequest.Create(url);
        request.Method = method;
        request.KeepAlive = false;
        request.Proxy = null;
        foreach (var h in headers ?? new Dictionary<string, string>()) request.Headers[h.Key] = h.Value;
        if (body != null)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            using (var s = request.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
        }
        HttpWebResponse response;
        try { response = (HttpWebResponse)request.GetResponse(); }
        catch (WebException ex) when (ex.Response != null) { response = (HttpWebResponse)ex.Response; }
        using (response)
        using (var reader = new StreamReader(response.GetResponseStream()))
            return new Reply { Status = (int)response.StatusCode, Description = response.StatusDescription, Headers = response.Headers, Body = reader.ReadToEnd() };
    }

    [Fact]
    public void RequestAndBufferedResponsePassThroughTheHandler()
    {
        string seen = null;
        var handler = new Handler
        {
            Process = c =>
            {
                var q = c.Request;
                seen = string.Join("|", q.HttpMethod, q.Path, q.PathInfo, q.Url.Port > 0, q.Headers["X-Test"], q.QueryString["a"],
                    q.ContentLength, new StreamReader(q.InputStream).ReadToEnd(), string.IsNullOrEmpty(q.Headers["Drarivan-Gid"]));
                c.Response.StatusCode = 201;
                c.Response.StatusDescription = "Made It";
                c.Response.ContentType = "application/json";
                c.Response.Cache.SetCacheability(HttpCacheability.Public);
                c.Response.Cache.SetMaxAge(TimeSpan.FromSeconds(30));
                c.Response.Write("{\"ok\":");
                c.Response.Write("true}");
                c.Response.Headers.Add("X-Server-Chain", "after-body");
            }
        };
        var reply = Run(handler, url => Send(url + "/PCCIS/V1/Service/Current%20Info?a=b%26c", "POST", "payload",
            new Dictionary<string, string> { { "X-Test", "value" } }));

        Assert.Equal("POST|/PCCIS/V1/Service/Current Info|/PCCIS/V1/Service/Current Info|True|value|b&c|7|payload|False", seen);
        Assert.Equal(201, reply.Status);
        Assert.Equal("Made It", reply.Description);
        Assert.StartsWith("application/json", reply.Headers["Content-Type"]);
        Assert.Equal("public, max-age=30", reply.Headers["Cache-Control"]);
        Assert.Equal("after-body", reply.Headers["X-Server-Chain"]);
        Assert.Equal("{\"ok\":true}", reply.Body);
    }

    [Fact]
    public void UnbufferedResponseIsStreamedWithItsEarlyHeaders()
    {
        var handler = new Handler
        {
            Process = c =>
            {
                c.Response.AddHeader("Content-Disposition", "attachment; filename=\"a.txt\"");
                c.Response.ContentType = MimeTypeMappings.GetMimeType("txt");
                c.Response.BufferOutput = false;
                for (int i = 0; i < 3; i++) c.Response.Write(new string((char)('a' + i), 10000));
            }
        };
        var reply = Run(handler, url => Send(url + "/file"));

        Assert.Equal(200, reply.Status);
        Assert.Equal("attachment; filename=\"a.txt\"", reply.Headers["Content-Disposition"]);
        Assert.StartsWith("text/plain", reply.Headers["Content-Type"]);
        Assert.Equal(new string('a', 10000) + new string('b', 10000) + new string('c', 10000), reply.Body);
    }

    [Fact]
    public void LongUrlThrowingHandlerAndSlowHandlerAreAnswered()
    {
        var handler = new Handler
        {
            Process = c =>
            {
                if (c.Request.Path == "/throw") { c.Response.Write("partial"); throw new InvalidOperationException(); }
                Thread.Sleep(1600);
                c.Response.Write("late");
            }
        };
        var replies = new List<Reply>();
        Run(handler, url =>
        {
            replies.Add(Send(url + "/" + new string('x', 600)));
            replies.Add(Send(url + "/throw"));
            replies.Add(Send(url + "/slow"));
            return null;
        }, executionTimeout: 1);

        Assert.Equal(414, replies[0].Status);
        Assert.Equal(500, replies[1].Status);
        Assert.Equal("", replies[1].Body);
        Assert.Equal("late", replies[2].Body);
        Assert.Equal(1, handler.Timeouts);
    }

    [Fact]
    public void RequestBeyondMaxWorkerThreadsGets503()
    {
        var entered = new ManualResetEventSlim();
        var release = new ManualResetEventSlim();
        var handler = new Handler { Process = c => { entered.Set(); release.Wait(5000); c.Response.Write("first"); } };
        Reply first = null, second = null;
        Run(handler, url =>
        {
            var thread = new Thread(() => first = Send(url + "/one"));
            thread.Start();
            Assert.True(entered.Wait(5000));
            second = Send(url + "/two");
            release.Set();
            thread.Join();
            return null;
        }, maxWorkerThreads: 1);

        Assert.Equal(503, second.Status);
        Assert.Equal("first", first.Body);
    }
}
