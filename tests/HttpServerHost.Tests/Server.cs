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
// PccHttpHandlerWrapper → ApiV1 → handler, with the kernel the program builds) beside the back-end stand-ins
// (Backends.exe), both from a copy of this folder in a temporary one, and talks to them on loopback.
public sealed class Server : IDisposable
{
    readonly Process process, backends;
    /// <summary>
    /// Every instance gets its own directory, so servers built in parallel do not share copied
    /// files or config.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "pccis-tests-" + Guid.NewGuid().ToString("N"));
    public readonly int Port, BackendsPort;

    /// <summary>
    /// 260 is the default written as httpRuntime.executionTimeout in host.json.
    /// UnhealthyServerTests passes 1 instead.
    /// </summary>
    public Server() : this(260) { }

    internal Server(int executionTimeout)
    {
        Port = FreePort();
        BackendsPort = FreePort();
        Directory.CreateDirectory(dir);
        foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
            File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
        var settings = Path.Combine(dir, "PccisConfig.json");
        File.WriteAllText(settings, File.ReadAllText(settings).Replace(":18680/", ":" + BackendsPort + "/"));
        var config = Path.Combine(dir, "host.json");
        File.WriteAllText(config, "{\"httpService\":{\"hostNames\":[\"127.0.0.1\"],\"port\":" + Port + "},\"httpRuntime\":{\"executionTimeout\":" + executionTimeout + "}}");

        backends = Start("Backends.exe", "--port " + BackendsPort, "listening on");
        // Tests begin only after the host has logged the result of its licence check.
        process = Start("HttpServerHost.exe", "--config \"" + config + "\"", "Background License status check: not licensed");
    }

    static int FreePort()
    {
        // Port 0 lets the system choose a free port. Stopping the listener releases it for a
        // process to bind.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    Process Start(string program, string arguments, string startedLine)
    {
        var info = new ProcessStartInfo("mono", "\"" + Path.Combine(dir, program) + "\" " + arguments)
        {
            UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = dir,
        };
        info.EnvironmentVariables["DRARIVAN_SERVICE_REGISTRY_PORT"] = BackendsPort.ToString();
        var started = new ManualResetEventSlim();
        var p = new Process { StartInfo = info };
        // The event is set on the first output line that contains startedLine. Later lines are
        // read but ignored.
        p.OutputDataReceived += (s, e) => { if (e.Data != null && e.Data.Contains(startedLine)) started.Set(); };
        p.Start();
        p.BeginOutputReadLine();
        // If the line does not arrive within 60 seconds, the constructor fails, and so do the
        // fixture and its tests.
        Assert.True(started.Wait(TimeSpan.FromSeconds(60)), program + " did not log: " + startedLine);
        return p;
    }

    public HttpWebResponse Get(string path)
    {
        return Call("GET", path);
    }

    // A request to the server (or, with a full URL, to the stand-ins); an error status is answered, not thrown.
    public HttpWebResponse Call(string method, string path, string body = null)
    {
        return Call(method, path, body == null ? null : Encoding.UTF8.GetBytes(body));
    }

    public HttpWebResponse Call(string method, string path, byte[] body, int[] range = null)
    {
        // A path starting with "http" is used as a full URL. Any other path is appended to the
        // host's loopback address.
        var request = (HttpWebRequest)WebRequest.Create(path.StartsWith("http") ? path : "http://127.0.0.1:" + Port + path);
        request.Method = method;
        // AddRange asks for an inclusive byte range from range[0] to range[1].
        if (range != null)
            request.AddRange(range[0], range[1]);
        if (body != null)
            using (var stream = request.GetRequestStream())
                stream.Write(body, 0, body.Length);
        // An error status arrives as a WebException that carries a response, and that response is
        // returned. Failures with no response, such as a refused connection, still throw.
        try { return (HttpWebResponse)request.GetResponse(); }
        catch (WebException ex) when (ex.Response != null) { return (HttpWebResponse)ex.Response; }
    }

    public JObject Json(string method, string path, string body = null)
    {
        // The body is parsed whatever the status code, and the response is disposed afterwards.
        using (var response = Call(method, path, body))
            return JObject.Parse(Body(response));
    }

    // A new viewing session of these properties; its public id.
    public string NewSession(string properties = "{\"documentSource\":\"api\"}")
    {
        return (string)Json("POST", "/PCCIS/V1/ViewingSession", properties)["viewingSessionId"];
    }

    // A session on this document, its source uploaded and the session started as a viewer starts it; its public id.
    public string Open(byte[] document, string extension)
    {
        var id = NewSession();
        // The upload and notification responses are closed to free their connections. Their status
        // codes are not checked.
        Call("PUT", "/PCCIS/V1/ViewingSession/u" + id + "/SourceFile?FileExtension=" + extension, document).Close();
        Call("POST", "/PCCIS/V1/ViewingSession/u" + id + "/Notification/SessionStarted", "{\"viewer\":\"html5\"}").Close();
        return id;
    }

    public static string Body(HttpWebResponse response)
    {
        using (var reader = new StreamReader(response.GetResponseStream())) return reader.ReadToEnd();
    }

    public static byte[] Bytes(HttpWebResponse response)
    {
        using (var bytes = new MemoryStream())
        {
            response.GetResponseStream().CopyTo(bytes);
            return bytes.ToArray();
        }
    }

    public void Dispose()
    {
        // Each process is killed if it is still running, waited for and disposed. Only then is the
        // temporary directory deleted recursively.
        foreach (var p in new[] { process, backends })
        {
            if (!p.HasExited) p.Kill();
            p.WaitForExit();
            p.Dispose();
        }
        Directory.Delete(dir, true);
    }
}
