/*
 * Sets up a Serilog logger that writes to the console and to compact-JSON files in a per-session
 * directory, rolling each file hourly or at 5 MB. Each finished file is gzip-compressed into the
 * pending directory when transmitting, or into the archive directory otherwise. Hooks writes a
 * header line into each new empty file, holding the session id, file index, license key and
 * activation id joined by underscores, and that header becomes the compressed file's name. When
 * transmitting, transmitLogs first sends a keep-alive POST, then sends the pending backlog in
 * grouped multipart POSTs, and it gets paths of newly compressed files through a single-reader
 * channel. Sent files are moved to archive. A background loop processes the session files once all
 * of them are over an hour old, and StopAndFlush is the final call, after which the session
 * directory is gone.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Serilog;
using Serilog.Core;
using Serilog.Debugging;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Formatting.Compact;
using Serilog.Sinks.File;
using Serilog.Sinks.SystemConsole.Themes;

namespace Logging {
	
	internal class LogSystem {
		/// <summary>
		/// Evaluated on every access, so each request message built reads the environment variable
		/// again, falling back to the fixed host when the variable is unset.
		/// </summary>
		private static string SubmitLogsEndpoint => (Environment.GetEnvironmentVariable("BELROVEL_SERVER_URL") ?? "https://usagedata.example") + "/api/SubmitLogs";

		/// <summary>
		/// A file rolls every hour or once it reaches 5 * 1024 * 1024 = 5,242,880 bytes, whichever
		/// comes first.
		/// </summary>
		private const RollingInterval LogFileRollingInterval = RollingInterval.Hour;
		private const long LogFileMaxBytesUncompressed = 5 * 1024 * 1024;
		
		/// <summary>
		/// One backlog pass takes up to 500 files from the pending directory. A single request
		/// carries at most 50 files and 6 * 1024 * 1024 = 6,291,456 bytes.
		/// </summary>
		private const int BacklogSegmentMaxItems = 500;
		private const int BacklogChunkMaxItems = 50;
		private const long BacklogChunkMaxBytes = (1024 * 1024) * 6;
		
		/// <summary>
		/// Also used by EndTransmission as the grace period before it cancels the transmission
		/// task.
		/// </summary>
		private const int StaleFileCheckIntervalMs = 10 * 1000;
		
		/// <summary>
		/// The header fields are joined with this separator by encodeFileName and split on it again
		/// by the decoding and comparison helpers.
		/// </summary>
		private const char fileNameFieldSep = '_';
		private const string fileNameFieldSepStr = "_";
		
		/// <summary>
		/// Used only for the initial keep-alive. backoffAndSendMsg steps one entry further per
		/// failed attempt and then stays on the last one, so retries settle at every 4 hours.
		/// </summary>
		private readonly TimeSpan[] conservativeBackoffCurve = {
			TimeSpan.FromSeconds(5),
			TimeSpan.FromSeconds(30),
			TimeSpan.FromSeconds(60),
			TimeSpan.FromMinutes(5),
			TimeSpan.FromMinutes(30),
			TimeSpan.FromHours(1),
			TimeSpan.FromHours(4)
		};
		/// <summary>
		/// Used for log uploads. It starts at 200 ms and roughly doubles before stretching to the
		/// same 4-hour ceiling.
		/// </summary>
		private readonly TimeSpan[] standardBackoffCurve = {
			TimeSpan.FromMilliseconds(200),
			TimeSpan.FromMilliseconds(400),
			TimeSpan.FromMilliseconds(800),
			TimeSpan.FromMilliseconds(1600),
			TimeSpan.FromSeconds(3),
			TimeSpan.FromSeconds(6),
			TimeSpan.FromSeconds(30),
			TimeSpan.FromSeconds(60),
			TimeSpan.FromMinutes(5),
			TimeSpan.FromMinutes(30),
			TimeSpan.FromHours(1),
			TimeSpan.FromHours(4)
		};

		private readonly string logDir;
		private readonly string pendingTransmissionDir;
		private readonly string archiveDir;
		private readonly string sessionDir;

		private readonly Guid sessionId;
		private readonly string sessionIdStr;
		
		private readonly string machineId;
		private readonly string productId;
		/// <summary>
		/// Chooses the destination directory in processLogFile and decides whether the channel is
		/// open and whether the transmission task runs at all.
		/// </summary>
		private readonly bool transmit;

		/// <summary>
		/// Used to reject a header line that could not safely be used as a file name in the pending
		/// or archive directory.
		/// </summary>
		private readonly char[] invalidFileNameChars;

		/// <summary>
		/// Guards the identity fields, the file counter in the constructor's hook, isStopped and
		/// isTransmissionEnded.
		/// </summary>
		private readonly object syncRoot;
		/// <summary>
		/// Carries paths of compressed files from processLogFile to transmitLogs. Because it is
		/// unbounded, TryWrite succeeds as long as the writer has not been completed.
		/// </summary>
		private readonly Channel<string> newLogsChannel;
		/// <summary>
		/// Guarded by locking newLogsChannel itself. Once EndTransmission clears it, newly
		/// compressed files stay in the pending directory without being queued.
		/// </summary>
		private bool newLogsChannelIsOpen;

		private readonly FileSinkFacade fileSinkFacade;
		private readonly ILogger logger;

		private readonly CancellationTokenSource transmissionCts;
		private readonly Task transmission;

		/// <summary>
		/// Read under syncRoot when each new file header is produced, so changing these values only
		/// affects files opened afterwards.
		/// </summary>
		private string currentLicenseKey;
		private string currentActivationId;
		
		private bool isStopped;
		private bool isTransmissionEnded;
		
		/// <summary>
		/// Written after every HTTP attempt. StopAndFlush reads it to decide whether an in-flight
		/// upload is allowed to finish.
		/// </summary>
		private readonly object transmissionSyncRoot;
		private bool lastApiCallSucceeded;
		
		/// <summary>
		/// Guards the statistics below. initialTransmissionMs stays -1 until the keep-alive has
		/// succeeded.
		/// </summary>
		private readonly object statsSyncRoot;
		private int initialTransmissionMs;
		private int numLogTransmissions;
		private int totalTransmissionMs;
		private int maxTransmissionMs;

		/// <summary>
		/// Maps a session file name to the time the stale-file loop first saw it. Only that loop
		/// reads or writes this dictionary.
		/// </summary>
		private readonly Dictionary<string, DateTime> activeSessionFiles;
		private readonly CancellationTokenSource staleFileFlushingCts;
		private readonly Task staleFileFlushing;

		/// <summary>
		/// Validates the arguments before touching the disk. Any failure to create the working
		/// directories is rethrown as ArgumentException naming logDirectory, with the IO error kept
		/// as the inner exception.
		/// </summary>
		public LogSystem(string logDirectory, string? licenseKey, string? activationId, string machineId, string productId, bool transmit, string? devName) {
			if(logDirectory == null) {
				throw new ArgumentNullException(nameof(logDirectory));
			}

			if(string.IsNullOrEmpty(machineId)) {
				throw new ArgumentException("cannot be null or empty", nameof(machineId));
			}

			if(string.IsNullOrEmpty(productId)) {
				throw new ArgumentException("cannot be null or empty", nameof(productId));
			}

			if(productId.Length != 3) {
				throw new ArgumentException("must have length 3", nameof(productId));
			}
			
			if(!Directory.Exists(logDirectory)) {
				throw new ArgumentException("not a valid directory", nameof(logDirectory));
			}
			
			// Creating and immediately deleting a uniquely named directory proves the directory is
			// writable before any state is assigned.
			string testDirPath = Path.Combine(logDirectory, "test" + Guid.NewGuid().ToString());
			string tempPendingTransmissionDir = Path.Combine(logDirectory, "pending");
			string tempArchiveDir = Path.Combine(logDirectory, "archive");
			// A new GUID per instance names the session directory, which is how cleanUpFiles tells
			// other sessions' leftover directories apart from this one.
			Guid tempSessionId = Guid.NewGuid();
			string sessionIdStr = tempSessionId.ToString();
			string tempSessionDir = Path.Combine(logDirectory, sessionIdStr);
			
			try {
				Directory.CreateDirectory(testDirPath);
				Directory.Delete(testDirPath);

				if(!Directory.Exists(tempPendingTransmissionDir)) {
					Directory.CreateDirectory(tempPendingTransmissionDir);
				}

				if(!Directory.Exists(tempArchiveDir)) {
					Directory.CreateDirectory(tempArchiveDir);
				}

				Directory.CreateDirectory(tempSessionDir);
			} catch(Exception e) {
				throw new ArgumentException("directory cannot be written to", nameof(logDirectory), e);
			}

			logDir = logDirectory;
			pendingTransmissionDir = tempPendingTransmissionDir;
			archiveDir = tempArchiveDir;
			sessionDir = tempSessionDir;

			sessionId = tempSessionId;
			this.sessionIdStr = sessionIdStr;
			this.machineId = machineId;
			this.productId = productId;
			this.transmit = transmit;

			currentLicenseKey = licenseKey;
			currentActivationId = activationId;

			invalidFileNameChars = Path.GetInvalidFileNameChars();

			syncRoot = new object();
			newLogsChannel = Channel.CreateUnbounded<string>(new UnboundedChannelOptions() {
				SingleReader = true,
				SingleWriter = true,
				AllowSynchronousContinuations = false
			});
			// When not transmitting the gate starts closed, so processLogFile never writes to the
			// channel.
			newLogsChannelIsOpen = transmit;

			// Shared with the lambda below and incremented under syncRoot together with reading
			// the identity, so the first file gets index 0, the next 1, and so on. Each header
			// pairs its index with one consistent identity.
			int lastFileNumber = -1;
			Hooks hooks = new Hooks(
				produceTargetFileName: () => {
					lock(syncRoot) {
						lastFileNumber++;
						return encodeFileName(currentLicenseKey, currentActivationId, sessionIdStr, lastFileNumber.ToString());
					}
				},
				onFileDeleting: path => processLogFile(path, true)
			);

			string logFileName = Path.Combine(tempSessionDir, "log");
			// With retainedFileCountLimit 1, each roll leaves an older file for deletion, and the
			// deleting hook compresses it first. leaveSourceFile is true because the sink deletes
			// that file itself.
			fileSinkFacade = new FileSinkFacade(
				formatter: new CompactJsonFormatter(),
				path: logFileName,
				restrictedToMinimumLevel: LogEventLevel.Debug,
				fileSizeLimitBytes: LogFileMaxBytesUncompressed,
				rollingInterval: LogFileRollingInterval,
				rollOnFileSizeLimit: true,
				retainedFileCountLimit: 1,
				hooks: hooks
			);

			// When devName is given, every event carries a "dev" property.
			LoggerConfiguration loggerConfig = devName == null
				? new LoggerConfiguration()
				: new LoggerConfiguration().Enrich.WithProperty("dev", devName);
			// The console receives every level from Verbose up, while the file sink facade is
			// built with a Debug minimum.
			logger = loggerConfig
					.MinimumLevel.Verbose()
					.WriteTo.Console(LogEventLevel.Verbose, outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}", theme: AnsiConsoleTheme.Code)
					.WriteTo.Sink(fileSinkFacade)
					.CreateLogger();

			activeSessionFiles = new Dictionary<string, DateTime>();
			staleFileFlushingCts = new CancellationTokenSource();
			// The loop starts at once and runs until StopAndFlush cancels its token.
			staleFileFlushing = flushStaleLogFiles(staleFileFlushingCts.Token);
			
			statsSyncRoot = new object();
			initialTransmissionMs = -1;
			numLogTransmissions = 0;
			totalTransmissionMs = 0;
			maxTransmissionMs = 0;

			transmissionCts = new CancellationTokenSource();
			// When not transmitting there is no upload task, and isTransmissionEnded starts true
			// so EndTransmission returns immediately.
			transmission = transmit
				? transmitLogs(newLogsChannel.Reader, transmissionCts.Token)
				// ReSharper disable once MethodSupportsCancellation
				: Task.CompletedTask;
			transmissionSyncRoot = new object();
			isTransmissionEnded = !transmit;

			// Runs last, because processing other sessions' files may already write to the channel
			// and needs every field in place.
			cleanUpFiles();
		}
		
		#region public API
		
		public ILogger Logger => logger;

		/// <summary>
		/// Throws once stopped.
		/// </summary>
		public void ChangeIdentity(string licenseKey, string activationId) {
			lock(syncRoot) {
				if(isStopped) {
					throw new InvalidOperationException("log system has been stopped");
				}
			}
			
			// Inside the flush callback, every existing session file is compressed and removed
			// under the old identity before the new identity is stored, so the next header
			// produced uses the new values.
			fileSinkFacade.Flush(() => {
				processAllSessionLogs(sessionDir);
				lock(syncRoot) {
					currentLicenseKey = licenseKey;
					currentActivationId = activationId;
				}
			});
		}

		/// <summary>
		/// Silently does nothing after StopAndFlush.
		/// </summary>
		public void Flush() {
			lock(syncRoot) {
				if(isStopped) {
					return;
				}
			}
			
			fileSinkFacade.Flush(() => processAllSessionLogs(sessionDir));
		}

		/// <summary>
		/// Runs at most once. The flag is set under syncRoot before any work, so concurrent callers
		/// cannot both proceed.
		/// </summary>
		public void EndTransmission() {
			lock(syncRoot) {
				if(isStopped || isTransmissionEnded) {
					return;
				}

				isTransmissionEnded = true;
			}

			// Files still in the session directory are processed while the gate is open, so they
			// are queued. The gate is closed only after that.
			fileSinkFacade.Flush(() => {
				processAllSessionLogs(sessionDir);
				lock(newLogsChannel) {
					newLogsChannelIsOpen = false;
				}
			});
			
			// ReSharper disable once MethodSupportsCancellation
			transmission.ContinueWith(t => {
				if(t.IsFaulted) {
					Debug.WriteLine($"transmission had encountered error:\n{t.Exception}");
				} else {
					Debug.WriteLine("transmission ended gracefully");
				}
			});
			
			// Completing the writer lets transmitLogs leave its loop once every queued path has
			// been read.
			newLogsChannel.Writer.TryComplete();
			// Gives the upload task about 10 seconds to drain the queue before its token is
			// cancelled.
			_ = Task.Delay(StaleFileCheckIntervalMs).ContinueWith(_ => transmissionCts.Cancel());
		}

		/// <summary>
		/// Can be called only once, and later calls return at once. The logger is disposed before
		/// the session files are processed, and the transmission is awaited last.
		/// </summary>
		public async Task StopAndFlush(CancellationToken token) {
			lock(syncRoot) {
				if(isStopped) {
					return;
				}

				isStopped = true;
			}
			
			(logger as IDisposable)?.Dispose();
			
			// The stale-file loop must stop before the session directory is processed and deleted.
			// Its expected OperationCanceledException is swallowed.
			staleFileFlushingCts.Cancel();
			try {
				await staleFileFlushing.ConfigureAwait(false);
			} catch(OperationCanceledException) {
				// expected
			} catch(Exception e) {
				Debug.WriteLine($"stale file flushing had encountered error:\n{e}");
			}
			
			// Compresses every remaining session file and then deletes the session directory with
			// everything left in it.
			processAllSessionLogs(sessionDir);
			Directory.Delete(sessionDir, true);
			
			// If the most recent HTTP attempt failed, transmission is cancelled at once. Otherwise
			// it may keep uploading until the caller's token is cancelled.
			bool allowTransmissionToAttemptCompletion;
			lock(transmissionSyncRoot) {
				allowTransmissionToAttemptCompletion = lastApiCallSucceeded;
			}
			
			// Must follow processing, because processing may still queue paths while the gate is
			// open.
			newLogsChannel.Writer.TryComplete();
			
			IDisposable? tokenRegistration = null;
			if(!allowTransmissionToAttemptCompletion) {
				transmissionCts.Cancel();
			} else {
				tokenRegistration = token.Register(() => transmissionCts.Cancel());
			}
			
			try {
				await transmission.ConfigureAwait(false);
			} catch(OperationCanceledException) {
				// expected
			} catch(Exception e) {
				Debug.WriteLine($"transmission had encountered error:\n{e}");
			}
			
			tokenRegistration?.Dispose();
		}

		/// <summary>
		/// The average uses integer division, so a total of 250 ms over 3 transmissions gives 83
		/// ms. With no transmissions it is 0 rather than a division by zero.
		/// </summary>
		public (int initialMs, int numTransmissions, int avgMs, int maxMs) TransmissionStats {
			get {
				lock(statsSyncRoot) {
					int avgMs = numLogTransmissions == 0
						? 0
						: totalTransmissionMs / numLogTransmissions;

					return (initialTransmissionMs: initialTransmissionMs,
							numTransmissions: numLogTransmissions,
							avgMs: avgMs,
							maxMs: maxTransmissionMs);
				}
			}
		}
		
		#endregion public API

		/// <summary>
		/// Reads only the first line, which Hooks wrote as the header, and uses it as the
		/// destination file name.
		/// </summary>
		private void processLogFile(string sourcePath, bool leaveSourceFile) {
			string header;
			using(StreamReader reader = new StreamReader(sourcePath)) {
				header = reader.ReadLine();
			}

			// A file without a usable header is left in place, even when leaveSourceFile is false.
			if(string.IsNullOrWhiteSpace(header) || header.IndexOfAny(invalidFileNameChars) >= 0) {
				SelfLog.WriteLine("File '{0}' had no valid header on deletion", sourcePath);
				return;
			}

			string destPath = transmit
				? Path.Combine(pendingTransmissionDir, header)
				// ReSharper disable once ConvertIfToOrExpression
				: Path.Combine(archiveDir, header);
			// A destination that already exists means this header was processed before. The source
			// is only removed, and nothing is queued again.
			if(File.Exists(destPath)) {
				// file already processed and ready for transmission
				if(!leaveSourceFile) {
					File.Delete(sourcePath);
				}

				return;
			} 
			
			// Compresses into a file named "temp" beside the source and then moves it into place,
			// so the destination name never holds a partial gzip file. Directory scans skip "temp"
			// for this reason.
			string tempPath = Path.Combine(Path.GetDirectoryName(sourcePath) ?? throw new Exception("impossible"), "temp");
			
			using(FileStream sourceStream = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read))
			using(FileStream destStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
			using(GZipStream gzipStream = new GZipStream(destStream, CompressionLevel.Optimal)) {
				sourceStream.CopyTo(gzipStream);
			}
			// The whole source is compressed, including its header line.
			File.Move(tempPath, destPath);
			
			// Paths are queued only while the gate is open. After EndTransmission they remain in
			// the pending directory.
			if(transmit) {
				bool channelIsOpen;
				lock(newLogsChannel) {
					channelIsOpen = newLogsChannelIsOpen;
				}
				if(channelIsOpen && !newLogsChannel.Writer.TryWrite(destPath)) throw new Exception("impossible");
			}

			if(!leaveSourceFile) {
				File.Delete(sourcePath);
			}
		}

		/// <summary>
		/// Processes every file except the "temp" scratch file and deletes each source after
		/// compressing it.
		/// </summary>
		private void processAllSessionLogs(string sourceDir) {
			foreach(string filePath in Directory.GetFiles(sourceDir)) {
				if(Path.GetFileName(filePath) != "temp") {
					processLogFile(filePath, false);
				}
			}
		}

		/// <summary>
		/// Every 10 seconds, checks whether all session files have been present long enough to
		/// count as stale. Cancellation surfaces as OperationCanceledException from either delay.
		/// </summary>
		private async Task flushStaleLogFiles(CancellationToken token) {
			while(true) {
				await Task.Delay(StaleFileCheckIntervalMs, token).ConfigureAwait(false);
				
				DateTime curTime = DateTime.Now;

				HashSet<string> seenFileNames = new HashSet<string>();
				
				RollingInterval rollingInterval = LogFileRollingInterval;
				// Every rolling interval maps to 60.2 minutes. For example, a file first seen at
				// 12:00:05 counts as stale from 13:00:17.
				double minutesToCheck = rollingInterval switch {
					RollingInterval.Infinite => 60.2,
					RollingInterval.Year => 60.2,
					RollingInterval.Month => 60.2,
					RollingInterval.Day => 60.2,
					RollingInterval.Hour => 60.2,
					RollingInterval.Minute => 60.2,
					_ => throw new ArgumentOutOfRangeException()
				};
				TimeSpan testInterval = TimeSpan.FromMinutes(minutesToCheck);
				int numActiveFiles = 0;
				int numStaleFiles = 0;
				
				string[] files = Directory.GetFiles(sessionDir);
				for(int i = 0; i < files.Length; i++) {
					string filePath = files[i];
					string fileName = Path.GetFileName(filePath);
					if(fileName == "temp") {
						continue;
					}
					
					seenFileNames.Add(fileName);
					numActiveFiles++;
					
					if(activeSessionFiles.TryGetValue(fileName, out DateTime firstSeenTime)) {
						// A file is stale once this loop has seen it for more than one hourly roll
						// (60.2 minutes).
						if(curTime - firstSeenTime >= testInterval) {
							numStaleFiles++;
						}
					} else {
						activeSessionFiles.Add(fileName, curTime);
					}
				}

				// Removes entries for files that have disappeared, so a later file with the same
				// name starts its age from zero again.
				foreach(string fileName in activeSessionFiles.Keys.ToList()) {
					if(!seenFileNames.Contains(fileName)) {
						activeSessionFiles.Remove(fileName);
					}
				}

				// Acts only when there is at least one file and every file is stale. It records
				// the sink's event index, waits 8 seconds, and gives up if a new file appeared in
				// the meantime.
				if(numActiveFiles > 0 && numStaleFiles == numActiveFiles) {
					long curEventIndex = fileSinkFacade.CurrentEventIndex;
					await Task.Delay(8000, token).ConfigureAwait(false);

					bool hasNewFiles =
						Directory.GetFiles(sessionDir).Select(Path.GetFileName)
							.Any(fileName => fileName != null && fileName != "temp" && !seenFileNames.Contains(fileName));
					if(!hasNewFiles) {
						fileSinkFacade.Flush(() => processAllSessionLogs(sessionDir), curEventIndex);
					}
				}
			}
		}
		
		#region general file cleanup

		/// <summary>
		/// Skips directories whose names are not GUIDs, such as pending and archive, and skips this
		/// session's own directory. Deletions happen only after every directory has been processed.
		/// </summary>
		private void cleanUpFiles() {
			// any session directories that aren't this session are processed and deleted here.

			List<string> sessionDirsToDelete = new List<string>();

			string[] sessionDirs = Directory.EnumerateDirectories(logDir).ToArray();
			foreach(string otherSessionDir in sessionDirs) {
				if(otherSessionDir == null || !Guid.TryParse(Path.GetFileName(otherSessionDir), out Guid otherSessionId) || otherSessionId == sessionId) {
					continue;
				}

				processAllSessionLogs(otherSessionDir);
				sessionDirsToDelete.Add(otherSessionDir);
			}

			// ReSharper disable once ForCanBeConvertedToForeach
			for(int i = 0; i < sessionDirsToDelete.Count; i++) {
				string sessionDirToDelete = sessionDirsToDelete[i];
				Directory.Delete(sessionDirToDelete, true);
			}
		}

		#endregion

		#region transmission

		/// <summary>
		/// The keep-alive is retried until it succeeds or the token is cancelled, so no logs are
		/// sent before the first successful call.
		/// </summary>
		private async Task transmitLogs(ChannelReader<string> newLogs, CancellationToken token) {
			Debug.WriteLine("");
			Debug.WriteLine("");
			Debug.WriteLine("transmitting logs:");

			List<(string fileIdx, string path)> logsToSend = new List<(string fileIdx, string path)>();
			
			using HttpClient client = new HttpClient();
			
			int initialMs = await backoffAndSendMsg(client, generateKeepAliveMsg, conservativeBackoffCurve, token).ConfigureAwait(false);
			lock(statsSyncRoot) {
				initialTransmissionMs = initialMs;
			}

			// completion occurs only after all items are read
			while(!newLogs.Completion.IsCompleted) {
				using CancellationTokenSource backlogTransmissionCts = CancellationTokenSource.CreateLinkedTokenSource(token);
				// WaitToReadAsync finishes when an item is ready or the channel completes, and
				// either way it cancels the backlog pass.
				Task newLogReady = newLogs.WaitToReadAsync(token).AsTask()
						.ContinueWith(_ => backlogTransmissionCts.Cancel());
				
				// this will cancel once a new log is ready to transmit or the whole token is cancelled
				try {
					await transmitBacklog(client, backlogTransmissionCts.Token).ConfigureAwait(false);
				} catch(OperationCanceledException) {
					// The backlog pass was cancelled either because a new log arrived, which is
					// swallowed here, or because the outer token was cancelled, which rethrows.
					token.ThrowIfCancellationRequested();
					// didn't cancel because token was cancelled
				}
				await newLogReady.ConfigureAwait(false);

				Debug.WriteLine("ready for new log");
				
				int newLogCount = 0;
				while(newLogs.TryRead(out string newLog)) {
					string newLogFileName = Path.GetFileName(newLog);
					string archivePath = Path.Combine(archiveDir, newLogFileName);
					// A file can be both queued and found in the pending directory, so one the
					// backlog pass has already sent and archived is skipped.
					bool alreadyInArchive = File.Exists(archivePath);
					if(alreadyInArchive) {
						Debug.WriteLine("new log " + newLogFileName + " already in archive");
						continue;
					}
						
					Debug.WriteLine("sending new log " + newLogFileName);
					(string? licenseKey, string? activationId, string logSessionId, string fileIdx) = decodeFileName(newLogFileName);
						
					logsToSend.Clear();
					logsToSend.Add((fileIdx: fileIdx, path: newLog));
					(string, HttpRequestMessage) generateSendLogsMsg() => generateSendNewLogsMsg(licenseKey, activationId, machineId, productId, logSessionId, logsToSend);

					// After the first file in a batch, waits 200 ms between single-file uploads.
					if(newLogCount > 0) {
						await Task.Delay(TimeSpan.FromMilliseconds(200), token).ConfigureAwait(false);
					}
					
					int ms = await backoffAndSendMsg(client, generateSendLogsMsg, standardBackoffCurve, token).ConfigureAwait(false);

					lock(statsSyncRoot) {
						numLogTransmissions++;
						totalTransmissionMs += ms;
						maxTransmissionMs = Math.Max(maxTransmissionMs, ms);
					}
						
					// Moving the file out of pending after a successful send keeps the backlog
					// pass from sending it again.
					File.Move(newLog, archivePath);
					newLogCount++;
				}
			}

			Debug.WriteLine("new logs complete");
		}

		/// <summary>
		/// Repeats until a scan finds the pending directory empty. Each scan is split into chunks
		/// that share one session and identity and stay within the count and byte limits.
		/// </summary>
		private async Task transmitBacklog(HttpClient client, CancellationToken token) {
			Debug.WriteLine("transmitting backlog:");
			
			while(true) {
				token.ThrowIfCancellationRequested();
				
				DirectoryInfo dirInfo = new DirectoryInfo(pendingTransmissionDir);
				// Takes at most 500 pending files per pass, ordered by session, licence key,
				// activation id and then creation time. The stack pops them in reverse of that order.
				IEnumerable<FileInfo> backlogSegmentFiles = dirInfo.EnumerateFiles().Take(BacklogSegmentMaxItems).OrderBy(info => info, new FileInfoComparer());
				Stack<FileInfo> backlogSegment = new Stack<FileInfo>(backlogSegmentFiles);
				List<FileInfo> backlogChunk = new List<FileInfo>();
				List<(string fileIdx, string path)> logsToSend = new List<(string fileIdx, string path)>();
				
				if(backlogSegment.Count == 0) {
					// no backlog, done
					Debug.WriteLine("done transmitting backlog");
					break;
				}
	
				while(backlogSegment.Count > 0) {
					backlogChunk.Clear();
					
					int chunkNumItems = 0;
					long chunkTotalBytes = 0;
					// A chunk ends at 50 files, at the first file that would push the total past 6
					// MB, or at a change of session or identity. For example, 120 files from one
					// session become chunks of 50, 50 and 20.
					while(backlogSegment.Count > 0 && chunkNumItems < BacklogChunkMaxItems) {
						FileInfo backlogItem = backlogSegment.Peek();
						if(chunkTotalBytes + backlogItem.Length > BacklogChunkMaxBytes || (backlogChunk.Count > 0 && compareFileInfos(backlogChunk[^1], backlogItem) != 0)) {
							break;
						}

						backlogSegment.Pop();
						backlogChunk.Add(backlogItem);
						chunkNumItems++;
						chunkTotalBytes += backlogItem.Length;
					}

					FileInfo firstBacklogItem = backlogChunk[0];
					(string? licenseKey, string? activationId, string chunkSessionId, _) = decodeFileName(firstBacklogItem.Name);
					logsToSend.Clear();
					foreach(FileInfo fileInfo in backlogChunk) {
						logsToSend.Add((fileIdx: decodeFileIdx(fileInfo.Name), path: fileInfo.FullName));
					}
					(string, HttpRequestMessage) generateSendLogsMsg() => generateSendNewLogsMsg(licenseKey, activationId, machineId, productId, chunkSessionId, logsToSend);
					
					await backoffAndSendMsg(client, generateSendLogsMsg, standardBackoffCurve, token).ConfigureAwait(false);
					// After a send, each file is moved to archive, or deleted if an archived copy
					// already exists.
					foreach(FileInfo fileInfo in backlogChunk) {
						string archiveFile = Path.Combine(archiveDir, fileInfo.Name);
						if(File.Exists(archiveFile)) {
							File.Delete(fileInfo.FullName);
						} else {
							File.Move(fileInfo.FullName, archiveFile);
						}
					}

					Debug.WriteLine($"transmitted backlog chunk of size {backlogChunk.Count}:");
					foreach(FileInfo fileInfo in backlogChunk) {
						Debug.Write("\t");
						Debug.WriteLine(fileInfo.Name);
					}
					
					// Pauses 100 ms per file, clamped between 300 and 4000 ms. So 1 file waits 300
					// ms, 20 files wait 2000 ms and 50 files wait 4000 ms.
					double delay = Math.Max(300, Math.Min(4000, backlogChunk.Count * 100));
					await Task.Delay(TimeSpan.FromMilliseconds(delay), token).ConfigureAwait(false);
				}
			}
		}

		/// <summary>
		/// The generator is called on every attempt because each request message is disposed after
		/// it is sent. The method returns the elapsed milliseconds of the successful call.
		/// </summary>
		private async Task<int> backoffAndSendMsg(HttpClient client, Func<(string msgType, HttpRequestMessage msg)> msgGenerator, TimeSpan[] curve, CancellationToken token) {
			int curveIdx = 0;
			
			while(true) {
				token.ThrowIfCancellationRequested();
				
				(string msgType, HttpRequestMessage msg) = msgGenerator();
				try {
					Stopwatch stopwatch = Stopwatch.StartNew();
					using(msg) {
						using(HttpResponseMessage response = await client.SendAsync(msg, token).ConfigureAwait(false)) {
							stopwatch.Stop();
							
							lock(transmissionSyncRoot) {
								lastApiCallSucceeded = response.IsSuccessStatusCode;
							}
							
							if(response.IsSuccessStatusCode) {
								Debug.WriteLine($"http call took {stopwatch.ElapsedMilliseconds} ms");
								return (int)stopwatch.ElapsedMilliseconds;
							} else if(response.StatusCode >= System.Net.HttpStatusCode.BadRequest && response.StatusCode < System.Net.HttpStatusCode.InternalServerError) {
								throw new InvalidOperationException($"received status code {response.StatusCode}");
							}
						}
					}
				} catch(Exception e) when (e is HttpRequestException || e is TaskCanceledException) {
					// Network errors and timeouts count as failures and are retried after the
					// delay.
					lock(transmissionSyncRoot) {
						lastApiCallSucceeded = false;
					}
					Debug.WriteLine($"error when sending msg type '{msgType}':\n{e}");
				}
				
				// With the standard curve, failures wait 200, 400, 800 ms and so on, and after
				// twelve failures every retry waits 4 hours.
				TimeSpan delay = curve[curveIdx];
				await Task.Delay(delay, token).ConfigureAwait(false);
				curveIdx = Math.Min(curve.Length - 1, curveIdx + 1);
			}
		}
		#endregion

		/// <summary>
		/// For example, session "S", index "3", a null key and activation "A" give "S_3_[none]_A".
		/// A null field is written as "[none]".
		/// </summary>
		private static string encodeFileName(string? licenseKey, string? activationId, string sessionId, string fileIdx) {
			return string.Join(fileNameFieldSepStr, new[] { sessionId, fileIdx, licenseKey ?? "[none]", activationId ?? "[none]" });
		}

		/// <summary>
		/// Reverses encodeFileName. The fields come back in order session, index, key, activation,
		/// and "[none]" becomes null again.
		/// </summary>
		private static (string? licenseKey, string? activationId, string sessionId, string fileIdx) decodeFileName(string fileName) {
			string[] parts = fileName.Split(fileNameFieldSep);
			return (
				licenseKey: parts[2] == "[none]" ? null : parts[2],
				activationId: parts[3] == "[none]" ? null : parts[3],
				sessionId: parts[0],
				fileIdx: parts[1]
			);
		}

		/// <summary>
		/// Returns the text between the first and second separators. For "S_3_K_A", the separators
		/// are at positions 1 and 3, giving Substring(2, 1), which is "3".
		/// </summary>
		private static string decodeFileIdx(string fileName) {
			(int i0, int i1, _) = firstThreeIndicesOf(fileName, fileNameFieldSep);
			// ReSharper disable once ReplaceSliceWithRangeIndexer
			return fileName.Substring(i0 + 1, i1 - i0 - 1);
		}

		/// <summary>
		/// Compares ordinally by session, then licence key, then activation id; the file index is
		/// not compared, so the files of one session and identity compare equal.
		/// </summary>
		private static int compareFileInfos(FileInfo fileA, FileInfo fileB) {
			(int i0a, int i1a, int i2a) = firstThreeIndicesOf(fileA.Name, fileNameFieldSep);
			(int i0b, int i1b, int i2b) = firstThreeIndicesOf(fileB.Name, fileNameFieldSep);
			
			ReadOnlySpan<char> spanA = fileA.Name.AsSpan();
			ReadOnlySpan<char> spanB = fileB.Name.AsSpan();
			ReadOnlySpan<char> sessionIdA = spanA[..i0a];
			ReadOnlySpan<char> sessionIdB = spanB[..i0b];
			int sessionIdDiff = sessionIdA.CompareTo(sessionIdB, StringComparison.Ordinal);
			if(sessionIdDiff != 0) {
				return sessionIdDiff;
			}
			// ReSharper disable once ReplaceSliceWithRangeIndexer
			ReadOnlySpan<char> licenseKeyA = spanA.Slice(i1a + 1, i2a - i1a - 1);
			// ReSharper disable once ReplaceSliceWithRangeIndexer
			ReadOnlySpan<char> licenseKeyB = spanB.Slice(i1b + 1, i2b - i1b - 1);
			int licenseKeyDiff = licenseKeyA.CompareTo(licenseKeyB, StringComparison.Ordinal);
			if(licenseKeyDiff != 0) {
				return licenseKeyDiff;
			}
			ReadOnlySpan<char> activationIdA = spanA[(i2a + 1)..];
			ReadOnlySpan<char> activationIdB = spanB[(i2b + 1)..];
			return activationIdA.CompareTo(activationIdB, StringComparison.Ordinal);
		}
		
		/// <summary>
		/// Returns the positions of the first three occurrences of c and throws if there are fewer
		/// than three.
		/// </summary>
		private static (int start0, int start1, int start2) firstThreeIndicesOf(string str, char c) {
			Span<int> result = stackalloc int[3];
			int resultIdx = 0;
			for(int i = 0; i < str.Length; i++) {
				if(str[i] == c) {
					result[resultIdx++] = i;
					if(resultIdx == 3) {
						return (start0: result[0], start1: result[1], start2: result[2]);
					}
				}
			}

			throw new InvalidOperationException($"{nameof(str)} doesn't have three instances of {c}");
		}
		
		/// <summary>
		/// Files with the same session and identity are ordered by their UTC creation time.
		/// </summary>
		private static int compareFileInfosIncludingCreationTime(FileInfo fileA, FileInfo fileB) {
			int baseCompareResult = compareFileInfos(fileA, fileB);
			if(baseCompareResult != 0) {
				return baseCompareResult;
			}
			
			return fileA.CreationTimeUtc.CompareTo(fileB.CreationTimeUtc);
		}
		
		/// <summary>
		/// Null entries sort before any file.
		/// </summary>
		private struct FileInfoComparer : IComparer<FileInfo> {
			public int Compare(FileInfo? x, FileInfo? y) {
				if(x == null && y == null) {
					return 0;
				} else if(x == null) {
					return -1;
				} else if(y == null) {
					return 1;
				} else {
					return compareFileInfosIncludingCreationTime(x, y);
				}
			}
		}
		
		/// <summary>
		/// Bridges the Serilog file sink's lifecycle to the header producer and the deletion
		/// callback.
		/// </summary>
		private class Hooks : FileLifecycleHooks {
			private readonly Func<string> produceTargetFileName;
			private readonly Action<string> onFileDeleting;
			
			public Hooks(Func<string> produceTargetFileName, Action<string> onFileDeleting) {
				this.produceTargetFileName = produceTargetFileName;
				this.onFileDeleting = onFileDeleting;
			}
			
			public override Stream OnFileOpened(Stream underlyingStream, Encoding encoding) {
				// A reopened file that already has content keeps its existing header and is
				// reported to SelfLog.
				if(underlyingStream.Length > 0) {
					SelfLog.WriteLine("Non-empty file '{0}' opened", (underlyingStream as FileStream)?.Name ?? "?");
					return base.OnFileOpened(underlyingStream, encoding);
				}
				
				string fileName = produceTargetFileName();
				// The writer leaves the stream open so the sink can keep using it. Both flushes
				// make the header line land before any event.
				using(StreamWriter writer = new StreamWriter(underlyingStream, encoding, 1024, true)) {
					writer.WriteLine(fileName);
					writer.Flush();
					underlyingStream.Flush();
				}

				return base.OnFileOpened(underlyingStream, encoding);
			}

			/// <summary>
			/// Passes the path to processLogFile before the sink deletes the file.
			/// </summary>
			public override void OnFileDeleting(string path) {
				base.OnFileDeleting(path);
				onFileDeleting(path);
			}
		}

		#region http messages

		/// <summary>
		/// A POST with only the keep-alive header and no body.
		/// </summary>
		private static(string msgType, HttpRequestMessage msg) generateKeepAliveMsg() {
			HttpRequestMessage msg = new HttpRequestMessage(HttpMethod.Post, SubmitLogsEndpoint);
			msg.Headers.Add("BelrovelKeepAlive", "1");

			return (
				msgType: "keep alive",
				msg: msg
			);
		}

		/// <summary>
		/// The call sites pass the license key as primaryId, the activation id as secondaryId and
		/// the machine id as installationId. A null id is sent as an empty header value.
		/// </summary>
		private static (string msgType, HttpRequestMessage msg) generateSendNewLogsMsg(string? primaryId, string? secondaryId, string installationId, string productId, string sessionId, IReadOnlyCollection<(string fileIdx, string path)> logs) {
			HttpRequestMessage msg = new HttpRequestMessage(HttpMethod.Post, SubmitLogsEndpoint);
			msg.Headers.Add("BelrovelPrimaryId", primaryId ?? "");
			msg.Headers.Add("BelrovelSecondaryId", secondaryId ?? "");
			msg.Headers.Add("BelrovelInstallationId", installationId);
			msg.Headers.Add("BelrovelSessionId", sessionId);
			msg.Headers.Add("BelrovelProductId", productId);
			
			MultipartFormDataContent formContent = new MultipartFormDataContent();
			// Each file becomes one form part whose name and file name are both its index. The
			// streams belong to the content and are closed when the message is disposed.
			foreach((string fileIdx, string path) in logs) {
				FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read);
				formContent.Add(new StreamContent(fileStream), fileIdx, fileIdx);
			}
			msg.Content = formContent;
			
			return (
					msgType: "send logs",
					msg: msg
				);
		}
		#endregion

	}
	
}
