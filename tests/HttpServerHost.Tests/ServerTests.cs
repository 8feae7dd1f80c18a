using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

// Runs HttpServerHost.exe as the README starts it (Main → Application_Start → WebServer → HttpListenerHandler →
// PccHttpHandlerWrapper → ApiV1 → handler, with the kernel the program builds) and talks to it on loopback.
public sealed class Server : IDisposable
{
    readonly Process process;
    public readonly int Port;

    public Server() : this(260) { }

    internal Server(int executionTimeout)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var dir = AppDomain.CurrentDomain.BaseDirectory;
        var config = Path.Combine(dir, "host-" + Port + ".json");
        File.WriteAllText(config, "{\"httpService\":{\"hostNames\":[\"127.0.0.1\"],\"port\":" + Port + "},\"httpRuntime\":{\"executionTimeout\":" + executionTimeout + "}}");
        process = new Process
        {
            StartInfo = new ProcessStartInfo("mono", "\"" + Path.Combine(dir, "HttpServerHost.exe") + "\" --config \"" + config + "\"")
            {
                UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = dir,
            }
        };
        var started = new ManualResetEventSlim();
        process.OutputDataReceived += (s, e) => { if (e.Data != null && e.Data.Contains("HTTP listener started.")) started.Set(); };
        process.Start();
        process.BeginOutputReadLine();
        Assert.True(started.Wait(TimeSpan.FromSeconds(60)), "the server did not log that its listener started");
    }

    public HttpWebResponse Get(string path)
    {
        var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + Port + path);
        try { return (HttpWebResponse)request.GetResponse(); }
        catch (WebException ex) when (ex.Response != null) { return (HttpWebResponse)ex.Response; }
    }

    public static string Body(HttpWebResponse response)
    {
        using (var reader = new StreamReader(response.GetResponseStream())) return reader.ReadToEnd();
    }

    public void Dispose()
    {
        if (!process.HasExited) process.Kill();
        process.Dispose();
    }
}

public class ServerTests : IClassFixture<Server>
{
    readonly Server server;

    public ServerTests(Server server) { this.server = server; }

    [Fact]
    public void HealthAnswersOk()
    {
        using (var response = server.Get("/PCCIS/V1/Service/Current/Health"))
        {
            Assert.Equal(200, (int)response.StatusCode);
            Assert.Equal("OK", Server.Body(response));
            Assert.Equal("no-cache", response.Headers["Cache-Control"]);
        }
    }

    [Fact]
    public void InfoAnswersTheRunningInstance()
    {
        using (var response = server.Get("/PCCIS/V1/Service/Current/Info"))
        {
            Assert.Equal(200, (int)response.StatusCode);
            Assert.StartsWith("application/json", response.ContentType);
            var info = JObject.Parse(Server.Body(response));
            Assert.Equal("running", (string)info["serviceStatus"]);
            var instance = (JObject)Assert.Single((JArray)info["instances"]);
            Assert.Equal(Environment.MachineName, (string)instance["instanceId"]);
            Assert.False(string.IsNullOrEmpty((string)instance["pccisVersion"]));
        }
    }

    [Fact]
    public void UnknownPathAnswers404()
    {
        using (var response = server.Get("/PCCIS/V1/NoSuchResource"))
        {
            Assert.Equal(404, (int)response.StatusCode);
            Assert.Equal(Environment.MachineName, response.Headers["X-Server-Chain"]);
        }
    }
}

public class UnhealthyServerTests
{
    [Fact]
    public void AnExecutionTimeoutMakesHealthAnswer500()
    {
        using (var server = new Server(executionTimeout: 1))
        using (var client = new TcpClient("127.0.0.1", server.Port))
        {
            // A request whose body never finishes keeps its handler reading past executionTimeout.
            var head = "POST /PCCIS/V1/ViewingSession/uX/Notification/SessionStarted HTTP/1.1\r\nHost: 127.0.0.1\r\nContent-Type: application/json\r\nContent-Length: 100\r\n\r\n{";
            var bytes = Encoding.ASCII.GetBytes(head);
            client.GetStream().Write(bytes, 0, bytes.Length);
            Thread.Sleep(3000);

            using (var response = server.Get("/PCCIS/V1/Service/Current/Health"))
            {
                Assert.Equal(500, (int)response.StatusCode);
            }
        }
    }
}
