/*
 * For each test, starts the server from Server.Build on a free loopback port and points the
 * environment variable read by WebActivator and LogSystem at it. DisposeAsync clears the variable
 * again. The tests check log upload, a refused activation, and what happens while no server
 * listens.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using BelrovelServer;
using KeyLibrary;
using Logging;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Runs the code against the stand-in server, which BELROVEL_SERVER_URL points it at.
    /// </summary>
    public sealed class ServerTests : IAsyncLifetime
    {
        readonly string dir = Directory.CreateTempSubdirectory().FullName;
        readonly string received = Directory.CreateTempSubdirectory().FullName;
        WebApplication server = null!;

        public async Task InitializeAsync()
        {
            // Port 0 lets the OS pick a free port; after StartAsync, Urls holds the bound address
            // the variable is set to.
            server = Server.Build(new[] { "--urls", "http://127.0.0.1:0" }, received);
            await server.StartAsync();
            Environment.SetEnvironmentVariable("BELROVEL_SERVER_URL", server.Urls.Single());
        }

        public async Task DisposeAsync()
        {
            Environment.SetEnvironmentVariable("BELROVEL_SERVER_URL", null);
            await server.DisposeAsync();
            Directory.Delete(dir, true);
            Directory.Delete(received, true);
        }

        static async Task WaitUntil(Func<bool> condition)
        {
            // Polls up to 400 times, 50 ms apart, about 20 seconds. It then asserts once more, so
            // a condition that is never met fails the test instead of hanging it.
            for (int i = 0; i < 400 && !condition(); i++) { await Task.Delay(50); }
            Assert.True(condition());
        }

        [Fact]
        public async Task Logs_ReachTheServer_AndMoveToTheArchive()
        {
            var logSystem = new LogSystem(dir, "KEY", "ACT", "machine", "SPV", true, null);
            await WaitUntil(() => logSystem.TransmissionStats.initialMs >= 0);
            logSystem.Logger.Information("sent event");
            string sessionId = Path.GetFileName(Directory.GetDirectories(dir).Single(d => Guid.TryParse(Path.GetFileName(d), out _)));
            logSystem.Flush();

            // The server stores each form part under its name, here 0, in a folder named by the
            // session id, with its headers in 0.headers beside it.
            await WaitUntil(() => File.Exists(Path.Combine(dir, "archive", $"{sessionId}_0_KEY_ACT")));
            Assert.Empty(Directory.GetFiles(Path.Combine(dir, "pending")));
            Assert.Contains("sent event", LogSystemTests.Gunzip(Path.Combine(received, sessionId, "0")));
            // The key passed to LogSystem's constructor travels as a request header.
            Assert.Contains("BelrovelPrimaryId: KEY", File.ReadAllLines(Path.Combine(received, sessionId, "0.headers")));
            Assert.Equal(1, logSystem.TransmissionStats.numTransmissions);
            await logSystem.StopAndFlush(new CancellationTokenSource(5000).Token);
        }

        [Fact]
        public async Task WebActivation_IsRefused()
        {
            // The server answers 403 with a JSON error. WebActivator reports this as a completed
            // request carrying that code and message, but no key.
            WebActivationResult result = await new WebActivator().Activate("key", "name", "a@b.c");
            Assert.True(result.RequestCompleted);
            Assert.Equal(403, result.ErrorCode);
            Assert.Equal("This stand-in server refuses every licence request.", result.ErrorMessage);
            Assert.Null(result.ActivatedKey);
        }

        [Fact]
        public async Task WithoutAServer_ActivationFails_AndLogsWaitInPendingForTheNextSession()
        {
            // Binding port 0 and stopping at once yields a port that is very likely unused, so
            // connections to it are refused.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Environment.SetEnvironmentVariable("BELROVEL_SERVER_URL", $"http://127.0.0.1:{port}");

            // An unreachable server leaves RequestCompleted false, whereas the refusal above
            // counts as completed.
            Assert.False((await new WebActivator().Activate("key", "name", "a@b.c")).RequestCompleted);

            var logSystem = new LogSystem(dir, null, null, "machine", "SPV", true, null);
            logSystem.Logger.Information("kept event");
            await logSystem.StopAndFlush(CancellationToken.None);
            // With no server, StopAndFlush leaves the gzipped log in pending and nothing in the
            // archive.
            string pending = Directory.GetFiles(Path.Combine(dir, "pending")).Single();
            Assert.Contains("kept event", LogSystemTests.Gunzip(pending));
            Assert.Empty(Directory.GetFiles(Path.Combine(dir, "archive")));

            // the next session, with the server back, sends the backlog
            Environment.SetEnvironmentVariable("BELROVEL_SERVER_URL", server.Urls.Single());
            var nextLogSystem = new LogSystem(dir, null, null, "machine", "SPV", true, null);
            // The pending file's name starts with the session id before the first '_'. The next
            // LogSystem uploads the backlog under that id and archives it under the same file
            // name.
            string sessionId = Path.GetFileName(pending).Split('_')[0];
            await WaitUntil(() => File.Exists(Path.Combine(dir, "archive", Path.GetFileName(pending))));
            Assert.Contains("kept event", LogSystemTests.Gunzip(Path.Combine(received, sessionId, "0")));
            await nextLogSystem.StopAndFlush(new CancellationTokenSource(5000).Token);
        }
    }
}
