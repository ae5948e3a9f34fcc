using System;
using System.IO;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Threading;
using Serilog.Core;
using Serilog;
using KeyLibrary;
using Logging;
using Framework.Views;
using Serilog.Events;


namespace Framework
{
    /// <summary>
    /// Owns the per-machine id, the logger and the license view model for one application;
    /// construct it before anything logs, since it replaces the global Serilog logger.
    /// </summary>
    public class AppManager
    {
        readonly Products product;
        readonly string belrovelDir;
        readonly string appDir;
        readonly string appName;
        readonly string version;
        readonly Guid machineId;
        readonly DateTime sessionStart;
        readonly LicenseViewModel licenseVm;
        readonly LogSystem logSystem;


        /// <summary>
        /// Throws on a blank application name or version, before any directory or file is touched.
        /// </summary>
        public AppManager(Products product, string version, string applicationName, string supportUrl)
        {
            if (string.IsNullOrWhiteSpace(applicationName)) throw new ArgumentException("null or whitespace", "applicationName");
            if (string.IsNullOrWhiteSpace(version)) throw new ArgumentException("null or whitespace", "version");

            this.product = product;

            // Everything for the vendor sits under the roaming application data folder; each
            // application gets its own subfolder inside it.
            belrovelDir = Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                            "Belrovel Software");

            appDir = Path.Combine( belrovelDir, applicationName );

            appName = applicationName;
            this.version = version;
            sessionStart = DateTime.UtcNow;

            // belrovelDir and appDir may not exist, for some reason
            if( !Directory.Exists(belrovelDir) ) Directory.CreateDirectory(belrovelDir);

            // The machine id is shared by every application under the vendor folder. An unreadable
            // or unparsable file is overwritten with a fresh id, so the id changes only if the
            // file is lost or damaged.
            string machineIdPath = Path.Combine( belrovelDir, "m" );
            Guid? machineIdFromFile = null;
            if( File.Exists(machineIdPath) )
            {
                string maybeGuid = File.ReadAllText( machineIdPath );
                if( Guid.TryParse( maybeGuid, out Guid result ) ) machineIdFromFile = result;
            }
            if( machineIdFromFile.HasValue ) machineId = machineIdFromFile.Value;
            else
            {
                machineId = Guid.NewGuid();
                File.WriteAllText( machineIdPath, machineId.ToString() );
            }


            // CreateDirectory also creates the missing appDir parent, so appDir itself needs no
            // separate check.
            string logsDir = Path.Combine( appDir, "logs" );
            if( !Directory.Exists( logsDir ) ) Directory.CreateDirectory(logsDir);

            // The view model reads the license and telemetry files here, so it must exist before
            // the log system is built from its key and telemetry choice.
            licenseVm = new LicenseViewModel(
                appName,
                product,
                Path.Combine( appDir, "l" ),
                Path.Combine( appDir, "t" ),
                new LicenseWindowFactory(),
                supportUrl);
            
            // A readable dev file supplies the environment name for logs; a read failure leaves it
            // null, the same as having no file.
            string? debugEnv = null;
            string devPath = Path.Combine( belrovelDir, "dev" );
            if( File.Exists( devPath ) )
            {
                try { debugEnv = File.ReadAllText( devPath ); }
                catch {}
            }

            // An empty dev file turns transmission off even when telemetry is enabled, and is
            // logged as "[default]". A missing file gives null, which leaves transmission to the
            // telemetry setting alone.
            bool transmitLogs = licenseVm.IsTelemetryEnabled && debugEnv != "";
            string debugEnvForLogs =  debugEnv == "" ? "[default]" : debugEnv;
            logSystem = new LogSystem(logsDir, licenseVm.ActiveKey?.RawKey, null, machineId.ToString(), product.ToString(), transmitLogs, debugEnvForLogs);
            Log.Logger = logSystem.Logger;
        }


        /**
         * Returns true if there is an active license, or false if the user cancels the license check or
         * there is no valid license. It will display the licensing dialog if there is no active license, or
         * if alwaysShowDialog is true.
         * by default we have it show the telemetry prompt along with the license key screen when the
         * user installs the app for the first time. the other applications sometimes want to prompt the
         * user later (e.g. when they click the about menu item), so we use the flag which only favors the
         * hasActiveKey || alwaysShowDialog combinations.
         */
        public bool CheckLicense( object dialogOwnerWindow, bool alwaysShowDialog = false, bool showTelemetryPromptOnFirstKeyInstallation = true )
        {
            // With a key present and no forced dialog, nothing is shown and the old key and
            // telemetry setting are never snapshotted.
            if( licenseVm.ActiveKey != null && !alwaysShowDialog ) return true;

            string? oldKey = licenseVm.ActiveKey?.RawKey;
            bool originalTelemetrySetting = licenseVm.IsTelemetryEnabled;
            // Snapshots are taken before the dialog so the changes it makes can be detected
            // afterwards.
            LicenseViewModel.TelemetryPromptModes mode = showTelemetryPromptOnFirstKeyInstallation ?
                                        LicenseViewModel.TelemetryPromptModes.ShowOnFirstKeyInstall :
                                        LicenseViewModel.TelemetryPromptModes.NeverShow;
            licenseVm.ShowDialog( mode, dialogOwnerWindow );

            // user may have changed the telemetry setting during this session. note that we didn't use a logger
            // enricher to call LogSystem.AreTransmissionsEnabled(), beause we wouldn't know if the change happened
            // before or after the logging call. the downside to this approach might be that the LogSystem's telemetry
            // setting changes don't match the license VM's. but the intent of this AppManager is to be the main point
            // of "truth" for telemetry settings. the telemetry setting can be configured separately in the log system,
            // though, because I may eventually have an initialization routine that keeps transmission off until a certain
            // time has passed since the last log file transmission or something. i don't want that hypothetical system
            // to be overwritten by the value in this VM (or if so, just once).
            if( originalTelemetrySetting && !licenseVm.IsTelemetryEnabled ) logSystem.EndTransmission();

            // Compares raw key strings, so a key replaced by the same key leaves the log identity
            // untouched; null on either side counts as a change.
            string? newKey = licenseVm.ActiveKey?.RawKey;
            // NOTE: can't use ActivationId changes either because the license activation workflow has the ability
            // to go from a key with activationId to a key with no activationId.
            if( oldKey != newKey )
            {
                logSystem.ChangeIdentity( licenseVm.ActiveKey?.RawKey, null );
                Log.Information("user changed license from {oldLicenseKey} to {licenseKey}", oldKey ?? "[none]", newKey ?? "[none]");
            }

            return licenseVm.ActiveKey != null;
        }


        /// <summary>
        /// Shows only the telemetry page, and, like CheckLicense, stops transmission only when the
        /// setting goes from on to off.
        /// </summary>
        public void ShowTelemetryPrompt( object dialogOwnerWindow )
        {
            bool originalSetting = licenseVm.IsTelemetryEnabled;
            licenseVm.ShowDialog(LicenseViewModel.TelemetryPromptModes.ShowOnly, dialogOwnerWindow);
            if( originalSetting && !licenseVm.IsTelemetryEnabled )
            {
                logSystem.EndTransmission();
            }
        }


        /// <summary>
        /// The about flag must be set before ShowDialog, because ShowOnly mode shows the telemetry
        /// page only when the about screen is hidden. It is cleared after the modal dialog returns.
        /// </summary>
        public void ShowAbout( object dialogOwnerWindow )
        {
            licenseVm.IsAboutScreenVisible = true;
            licenseVm.IsTelemetryScreenVisible = false;
            licenseVm.AppVersion = AppVersion;
            // Without an active key the bare update URL is used; with one, the key and version are
            // appended as query parameters.
            licenseVm.CheckForUpdatesUrl = "https://vendor.example/updates.php"
                + ( licenseVm.ActiveKey == null ? "" : "?k=" + licenseVm.ActiveKey.RawKey + "&v=" + AppVersion );
            licenseVm.ShowDialog( LicenseViewModel.TelemetryPromptModes.ShowOnly, dialogOwnerWindow );
            licenseVm.IsAboutScreenVisible = false;
        }


        /**
         * Returns a struct with information about a license, or nulls if there was an unexpected error.
         */
        public LicenseInfo? GetLicenseInfo()
        {
            // Returns null only when the view model or its licensing object is missing; otherwise
            // absent fields come back as empty strings.
            if( licenseVm == null ) return null;
            else if( licenseVm.Licensing == null ) return null;
            else
            {
                string licenseKey = licenseVm.Licensing.CurrentLicenseKey ?? "";
                string activationId = licenseVm.Licensing.CurrentLicenseActivationId ?? "";
                
                // We don't want to be displaying "N/A". For example, "N/A" was what was being displayed in bug #1303438.
                // I don't know how that happened exactly, but it seems to be fromm the license key (i.e. it doesn't
                // have a name).
                string name = licenseVm.ActiveKey != null ?  licenseVm.ActiveKey.Name : "";
                
                // The "N/A" placeholder is treated like null and shown as an empty email.
                string email = licenseVm.Licensing.CurrentLicenseActivatedUser != "N/A"
                                && licenseVm.Licensing.CurrentLicenseActivatedUser != null ?
                                licenseVm.Licensing.CurrentLicenseActivatedUser : "";

                string expirationDate = licenseVm.Licensing.CurrentLicenseExpiration;
                bool isTrial = licenseVm.Licensing.CurrentLicenseIsTrial;

                return new LicenseInfo(licenseKey, activationId, name, email, expirationDate, isTrial);
            }
        }
        
        
        public string AppName => appName;
        public string AppVersion => version;
        public string BelrovelDirectory => belrovelDir;
        public string AppDirectory => appDir;

        public ILogger Logger => logSystem.Logger;


        /// <summary>
        /// Adds session-wide properties only to the session-end event, as it is attached with
        /// ForContext in Close rather than globally. AddPropertyIfAbsent keeps any value the event
        /// already carries.
        /// </summary>
        class SessionEndEnricher : ILogEventEnricher
        {
            readonly AppManager app;
            public SessionEndEnricher( AppManager app )
            {
                this.app = app;
            }

            public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
            {
                (int major, int minor, int patch) = Native.GetOSVersion();
                string osVersion = $"{major}.{minor}";
                string osFullVersion = $"{major}.{minor}.{patch}";
                bool is64bit = Environment.Is64BitOperatingSystem;
                (int initialMs, int numTransmissions, int averageMs, int maxMs) = app.logSystem.TransmissionStats;

                logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("appVersion", app.version));
                logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("licenseKey", app.licenseVm.ActiveKey?.RawKey ?? "[none]"));
                // activationId is always logged as "[none]" here, whatever the active key holds.
                logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("activationId", "[none]"));
                logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("osVersion", osVersion));
                logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("osFullVersion", osFullVersion));
                logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("osIs64Bit", is64bit));
                logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("initialTransmissionMs", initialMs));
                logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("numTransmissions", numTransmissions));
                logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("averageTransmissionMs", averageMs));
                logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("maxTransmissionMs", maxMs));

                // Every counter becomes its own property, so a counter named like a property added
                // above is dropped for that event.
                foreach( (string name, int count) in Counters.GetCounters() )
                {
                    logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty(name, count));
                }
            }
        }


        // useful for tracking low-frequency, one-off events
        public void IncrementCounter(string counterName)
        {
            if( string.IsNullOrEmpty(counterName) ) throw new ArgumentException( "cannot be null or empty", "counterName" );
            Logger.IncrementCounter(counterName);
        }


        public void FlushLogs()
        {
            logSystem.Flush();
        }


        /// <summary>
        /// Logs the session end and then waits at most timeLimitMs for the log system to stop and
        /// flush. It returns after the limit even if flushing is still running.
        /// </summary>
        public async Task Close(int timeLimitMs = 5000)
        {
            TimeSpan sessionTimeSpan = DateTime.UtcNow - sessionStart;
            Logger
                .ForContext( new SessionEndEnricher( this ) )
                .Information( "session ended after {sessionDur} min", (int) sessionTimeSpan.TotalMinutes );            

            // The flush is cancelled 500 ms before the overall limit; for example, a 5000 ms limit
            // gives the flush 4500 ms. Limits under 500 give it 0 ms.
            CancellationTokenSource stopAndFlushLimit = new CancellationTokenSource(Math.Max(0, timeLimitMs - 500)); // set the time limit to the Logger shutdown a bit before our own, so we have time to
                            // abort it if it doesn't exit in time and we're not waiting much longer than our time limit.

            try
            {
                Task stopAndFlushTask = logSystem.StopAndFlush(stopAndFlushLimit.Token);
                Task t = await Task.WhenAny( new[] { stopAndFlushTask, Task.Delay(timeLimitMs) } ).ConfigureAwait(false);
                // On timeout the flush task is abandoned rather than awaited, and its token source
                // is still disposed below.
                if( t != stopAndFlushTask ) System.Diagnostics.Debug.WriteLine("log StopAndFlush was not able to finish in time");
            }
            finally
            {
                stopAndFlushLimit.Dispose();
            }
        }

        
        /**
         * All values are in UTC
         */
        public class LicenseInfo
        {
            public string LicenseKey { get; }
            public string ActivationId { get; }
            public string Name { get; }
            public string Email { get; }
            public string ExpirationDate { get; }
            public bool IsTrial { get; }
            
            public LicenseInfo(
                string licenseKey,
                string activationId,
                string name,
                string email,
                string expirationDate,
                bool isTrial)
            {
                LicenseKey = licenseKey;
                ActivationId = activationId;
                Name = name ?? "";
                Email = email ?? "";
                ExpirationDate = expirationDate;
                IsTrial = isTrial;
            }
        }
    }
}
