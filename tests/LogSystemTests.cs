/*
 * Runs LogSystem and FileSinkFacade in a temporary folder with no server, then checks the files
 * they leave. These are a GUID-named session folder, its file's header line, the gzip archive
 * named after that header, and leftovers from an earlier run; the constructor's argument checks
 * are tested too. xUnit builds a new instance per test, so each test gets its own folder, which
 * Dispose deletes.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Logging;
using Serilog;
using Serilog.Formatting.Compact;
using Xunit;

namespace Security.Tests
{
    public sealed class LogSystemTests : IDisposable
    {
        readonly string dir = Directory.CreateTempSubdirectory().FullName;

        public void Dispose() => Directory.Delete(dir, true);

        internal static string Gunzip(string path)
        {
            using var gzip = new GZipStream(File.OpenRead(path), CompressionMode.Decompress);
            return new StreamReader(gzip).ReadToEnd();
        }

        /// <summary>
        /// Archive and pending folders sit beside the session folder, so only a GUID-named folder
        /// is taken.
        /// </summary>
        string SessionDir() => Directory.GetDirectories(dir).Single(d => Guid.TryParse(Path.GetFileName(d), out _));

        [Fact]
        public async Task Events_LandInSessionFilesNamedByTheirHeader_AndAreArchived()
        {
            var logSystem = new LogSystem(dir, "KEY", "ACT", "machine", "SPV", false, null);
            logSystem.Logger.Debug("first event");
            string sessionDir = SessionDir();
            string sessionId = Path.GetFileName(sessionDir);
            string sessionFile = Directory.GetFiles(sessionDir).Single();
            // FileShare.ReadWrite lets this read open the file while the running LogSystem may
            // still have it open for writing.
            using (var reader = new StreamReader(new FileStream(sessionFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                // The header joins the session id, 0, the key and the activation id with '_'. The
                // archived file below takes this header as its name.
                Assert.Equal($"{sessionId}_0_KEY_ACT", reader.ReadLine());
                Assert.Contains("first event", reader.ReadLine());
            }

            logSystem.Flush();
            Assert.Contains("first event", Gunzip(Path.Combine(dir, "archive", $"{sessionId}_0_KEY_ACT")));
            Assert.Empty(Directory.GetFiles(Path.Combine(dir, "pending")));

            logSystem.ChangeIdentity("KEY2", "ACT2");
            logSystem.Logger.Information("second event");
            await logSystem.StopAndFlush(CancellationToken.None);
            Assert.False(Directory.Exists(sessionDir));
            // After ChangeIdentity the key and activation parts change, and the middle field is
            // matched by a wildcard. StopAndFlush has removed the session folder by now.
            string renamed = Directory.GetFiles(Path.Combine(dir, "archive"), $"{sessionId}_*_KEY2_ACT2").Single();
            Assert.Contains("second event", Gunzip(renamed));
        }

        [Fact]
        public async Task ASessionFolderLeftByAnEarlierRun_IsArchived()
        {
            string earlier = Directory.CreateDirectory(Path.Combine(dir, Guid.NewGuid().ToString())).FullName;
            // The archive name comes from this file's first line, not from its file name or folder
            // name.
            File.WriteAllText(Path.Combine(earlier, "log2026121311"), "earlier_3_[none]_[none]\n{\"@mt\":\"left over\"}\n");

            var logSystem = new LogSystem(dir, null, null, "machine", "SPV", false, "dev");
            Assert.False(Directory.Exists(earlier));
            Assert.Contains("left over", Gunzip(Path.Combine(dir, "archive", "earlier_3_[none]_[none]")));
            await logSystem.StopAndFlush(CancellationToken.None);
        }

        [Fact]
        public void EventsHeldAfterAFailedFlush_AreWrittenByTheNextFlush()
        {
            string path = Path.Combine(dir, "log");
            var facade = new FileSinkFacade(new CompactJsonFormatter(), path);
            var logger = new LoggerConfiguration().WriteTo.Sink(facade).CreateLogger();
            // Flush runs the given action and lets its exception escape. The event logged after
            // the failure is still written by the next Flush.
            Assert.Throws<IOException>(() => facade.Flush(() => throw new IOException()));
            logger.Information("held event");
            facade.Flush(() => { });
            facade.Dispose();
            Assert.Contains("held event", File.ReadAllText(path));
        }

        [Fact]
        public void Constructor_ChecksItsArguments()
        {
            Assert.Throws<ArgumentNullException>(() => new LogSystem(null!, null, null, "machine", "SPV", false, null));
            // A folder that does not exist, an empty machine name and a four-letter product id
            // each give ArgumentException.
            Assert.Throws<ArgumentException>(() => new LogSystem(Path.Combine(dir, "missing"), null, null, "machine", "SPV", false, null));
            Assert.Throws<ArgumentException>(() => new LogSystem(dir, null, null, "", "SPV", false, null));
            Assert.Throws<ArgumentException>(() => new LogSystem(dir, null, null, "machine", "SPVX", false, null));
            // No session folder is left behind when the constructor rejects its arguments.
            Assert.Empty(Directory.GetDirectories(Path.Combine(dir)));
        }
    }
}
