/*
 * Writes log events to a Serilog file sink that can be swapped out at runtime, so a callback can
 * act on the file while it is closed. Emit counts each event and forwards it to whichever sink is
 * current. Flush first puts an in-memory queue in place and disposes the file sink. It then runs
 * the callback, builds a fresh file sink from the stored settings, and replays the queued events
 * into it before making it current. Flush and Dispose take the flush lock before the sink lock,
 * and Emit takes only the sink lock, so Emit waits only for the brief swaps and not for the
 * callback.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Sinks.File;

namespace Logging
{
    /// <summary>
    /// Here we wrap everything around the 'File' sink and provide a facade-interface that allows executing
    /// logic when rolling-over files.
    /// </summary>
    internal class FileSinkFacade : ILogEventSink, IDisposable
    {
        /// <summary>
        /// Every constructor argument is kept so createFileSink can rebuild each replacement file
        /// sink with the same configuration.
        /// </summary>
        private readonly ITextFormatter formatter;
        private readonly string path;
        private readonly LogEventLevel restrictedToMinimumLevel;
        private readonly long? fileSizeLimitBytes;
        private readonly LoggingLevelSwitch levelSwitch;
        private readonly bool buffered;
        private readonly bool shared;
        private readonly TimeSpan? flushToDiskInterval;
        private readonly RollingInterval rollingInterval;
        private readonly bool rollOnFileSizeLimit;
        private readonly int? retainedFileCountLimit;
        private readonly System.Text.Encoding encoding;
        private readonly FileLifecycleHooks hooks;

        /// <summary>
        /// Guards underlyingSink, eventIdx and isDisposed against Emit, and is held only for short
        /// swaps.
        /// </summary>
        private readonly object sinkSyncRoot = new object();
        /// <summary>
        /// Serializes Flush and Dispose with each other; Emit never takes it.
        /// </summary>
        private readonly object flushSyncRoot = new object();

        /// <summary>
        /// Counts the events accepted by Emit since construction; flushing does not reset it.
        /// </summary>
        private long eventIdx = 0;
        private ILogEventSink underlyingSink;
        private bool isDisposed;

        public long CurrentEventIndex
        {
            get
            {
                lock (sinkSyncRoot)
                    return eventIdx;
            }
        }

        /// <summary>
        /// The default size limit is 1024*1024*1024 bytes, which is 1 GiB. The first file sink is
        /// opened here, before any event arrives.
        /// </summary>
        public FileSinkFacade(
            ITextFormatter formatter,
            string path,
            LogEventLevel restrictedToMinimumLevel = LogEventLevel.Verbose,
            long? fileSizeLimitBytes = 1024 * 1024 * 1024,
            LoggingLevelSwitch levelSwitch = null,
            bool buffered = false,
            bool shared = false,
            TimeSpan? flushToDiskInterval = null,
            RollingInterval rollingInterval = RollingInterval.Infinite,
            bool rollOnFileSizeLimit = false,
            int? retainedFileCountLimit = 31,
            System.Text.Encoding encoding = null,
            FileLifecycleHooks hooks = null)
        {
            this.formatter = formatter;
            this.path = path;
            this.restrictedToMinimumLevel = restrictedToMinimumLevel;
            this.fileSizeLimitBytes = fileSizeLimitBytes;
            this.levelSwitch = levelSwitch;
            this.buffered = buffered;
            this.shared = shared;
            this.flushToDiskInterval = flushToDiskInterval;
            this.rollingInterval = rollingInterval;
            this.rollOnFileSizeLimit = rollOnFileSizeLimit;
            this.retainedFileCountLimit = retainedFileCountLimit;
            this.encoding = encoding;
            this.hooks = hooks;

            underlyingSink = createFileSink();
        }

        public void Emit(LogEvent logEvent)
        {
            // Counting and forwarding share one lock hold, so a Flush swap cannot land between
            // them and every counted event reaches either the file sink or the buffer.
            lock (sinkSyncRoot)
            {
                if (isDisposed)
                    throw new ObjectDisposedException(nameof(FileSinkFacade));

                eventIdx++;
                underlyingSink.Emit(logEvent);
            }
        }

        public void Flush(Action betweenActiveSinksAction, long eventIndexGuard = long.MaxValue)
        {
            lock (flushSyncRoot)
            {
                if (isDisposed)
                    throw new ObjectDisposedException(nameof(FileSinkFacade));

                var oldUnderlying = underlyingSink;
                // After a failed Flush the buffer is still active; it is kept so its events are replayed too.
                var tempSink = oldUnderlying as BufferingLogEventSink ?? new BufferingLogEventSink();
                // lock-body will not be executed if events happened in between fetching 'eventIdx' and re-acquiring
                // thread-lock. this is to avoid a deadlock-like situation where we enter an infinite loop trying to
                // flush out all events when the caller is spamming Emit.
                lock (sinkSyncRoot)
                {
                    // Example: a caller reads CurrentEventIndex as 10 and passes it as the guard.
                    // If one Emit lands before this lock, eventIdx is 11, so Flush returns with
                    // the file sink untouched and no callback run.
                    if (eventIdx > eventIndexGuard)
                        return;
                    // Once the buffer is current, the old sink is disposed just below, which
                    // closes its file before the callback runs.
                    underlyingSink = tempSink;
                }

                (oldUnderlying as IDisposable)?.Dispose();

                // If the callback throws, underlyingSink stays the buffer and later Emits keep
                // queuing into it. The exception is written to debug output and rethrown.
                try
                {
                    betweenActiveSinksAction();
                }
                catch (Exception er)
                {
                    Debug.WriteLine("error when executing betweenActiveSinksAction:\n" + er.ToString());
                    throw;
                }

                // The new sink is built outside the sink lock, so Emit keeps queuing to the buffer
                // while the file opens.
                var fileSink = createFileSink();
                lock (sinkSyncRoot)
                {
                    // Replay and swap happen in one lock hold, so no Emit can slip between the
                    // buffered events and the switch. Queued events are therefore written ahead of
                    // later ones.
                    foreach (var ev in tempSink.Buffer.ToArray())
                        fileSink.Emit(ev);
                    underlyingSink = fileSink;
                }
            }
        }

        public void Dispose()
        {
            lock (flushSyncRoot)
            {
                if (isDisposed)
                    return;
                // Setting the flag under the sink lock makes any later Emit see it and throw
                // instead of writing to a disposed sink.
                lock (sinkSyncRoot)
                    isDisposed = true;
                (underlyingSink as IDisposable)?.Dispose();
            }
        }

        /// <summary>
        /// Builds a new Serilog logger over the file sink. The logger serves as the ILogEventSink,
        /// and disposing it closes the file.
        /// </summary>
        private ILogEventSink createFileSink()
        {
            return new LoggerConfiguration()
                .WriteTo
                .File(
                    formatter,
                    path,
                    restrictedToMinimumLevel,
                    fileSizeLimitBytes,
                    levelSwitch,
                    buffered,
                    shared,
                    flushToDiskInterval,
                    rollingInterval,
                    rollOnFileSizeLimit,
                    retainedFileCountLimit,
                    encoding,
                    hooks)
                .CreateLogger();
        }

        /// <summary>
        /// Queues events in arrival order while no file sink is open. It is not IDisposable, so the
        /// dispose calls skip it.
        /// </summary>
        private class BufferingLogEventSink : ILogEventSink
        {
            public void Emit(LogEvent logEvent) => Buffer.Enqueue(logEvent);
            public ConcurrentQueue<LogEvent> Buffer { get; } = new ConcurrentQueue<LogEvent>();
        }
    }
}
