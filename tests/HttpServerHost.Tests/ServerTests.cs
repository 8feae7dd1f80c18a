/*
 * ServerTests uses the shared fixture to check the health, info and unknown-path answers.
 * UnhealthyServerTests builds its own server with a 1-second execution timeout and holds a request
 * open until that timeout has passed. It then expects health to report 500.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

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
            // Health answers must carry no-cache.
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
            // The single instance is identified by the machine's name.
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
            // Even a 404 answer carries the chain header naming this machine.
            Assert.Equal(Environment.MachineName, response.Headers["X-Server-Chain"]);
        }
    }
}

public class UnhealthyServerTests
{
    [Fact]
    public void AnExecutionTimeoutMakesHealthAnswer500()
    {
        // This test builds its own Server instead of using the fixture, so the 1-second timeout
        // affects only this host, which is disposed at the end.
        using (var server = new Server(executionTimeout: 1))
        using (var client = new TcpClient("127.0.0.1", server.Port))
        {
            // A request whose body never finishes keeps its handler reading past executionTimeout.
            var head = "POST /PCCIS/V1/ViewingSession/uX/Notification/SessionStarted HTTP/1.1\r\nHost: 127.0.0.1\r\nContent-Type: application/json\r\nContent-Length: 100\r\n\r\n{";
            var bytes = Encoding.ASCII.GetBytes(head);
            client.GetStream().Write(bytes, 0, bytes.Length);
            // Three seconds is well past the 1-second timeout. The connection stays open for the
            // whole using block, so the request is still unfinished when health is asked.
            Thread.Sleep(3000);

            using (var response = server.Get("/PCCIS/V1/Service/Current/Health"))
            {
                Assert.Equal(500, (int)response.StatusCode);
            }
        }
    }
}
