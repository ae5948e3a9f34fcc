/*
 * Backs the license, telemetry and about dialog. It wraps a LicensingVM that runs the key
 * workflow, keeps the telemetry opt-in in a small switch file, and exposes screen-visibility flags
 * and commands for the window. ShowDialog records the prompt mode, picks which screen starts
 * visible and hands itself to the window factory. When the licensing workflow reports completion,
 * onLicensingWorkflowCompleted refreshes the cached key and either switches to the telemetry
 * screen or closes the window. The nested LicensingVMDependencies supplies the workflow's side
 * effects: the clock, browser launch, clipboard, license file and two JSON posts to the activation
 * server.
 */
using System;
using System.IO;
using Serilog;
using KeyLibrary;
using System.Windows;
using Framework.Views;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Threading;
using System.Net.Http;
using Newtonsoft.Json;
using KeyLibrary.New;

namespace Framework
{
    class LicenseViewModel : ViewModel
    {
        string title = "";
        public string Title { get => title; set => SetField( ref title, value ); }
        
        /// <summary>
        /// Starts true. The constructor overwrites it from the switch file, and it stays true if
        /// reading or writing that file throws.
        /// </summary>
        bool isTelemetryEnabled = true;
        public bool IsTelemetryEnabled
        {
            get => isTelemetryEnabled;
            set
            {
                // Persisting comes first and catches its own errors, so the switch file is updated
                // before the change is stored. The constructor assigns the field directly, so
                // loading the setting never rewrites the file.
                persistTelemetrySetting( value );
                SetField( ref isTelemetryEnabled, value );
            }
        }


        /// <summary>
        /// These three flags choose which screen the window shows. ShowDialog sets the first two
        /// for each mode, while the about flag is set and cleared by the caller around the dialog.
        /// </summary>
        bool isLicenseKeyScreenVisible = true;
        public bool IsLicenseKeyScreenVisible { get => isLicenseKeyScreenVisible; set => SetField( ref isLicenseKeyScreenVisible, value ); }
        bool isTelemetryScreenVisible = false;
        public bool IsTelemetryScreenVisible { get => isTelemetryScreenVisible; set => SetField( ref isTelemetryScreenVisible, value ); }
        bool isAboutScreenVisible = false;
        public bool IsAboutScreenVisible { get => isAboutScreenVisible; set => SetField( ref isAboutScreenVisible, value ); }
        
        string appVersion = "";
        public string AppVersion { get => appVersion; set => SetField( ref appVersion, value ); }
        /// <summary>
        /// Built by the caller; for the about screen it carries the key and version as query
        /// parameters when a key is active.
        /// </summary>
        string checkForUpdatesUrl = "";
        public string CheckForUpdatesUrl { get => checkForUpdatesUrl; set => SetField( ref checkForUpdatesUrl, value ); }


        /// <summary>
        /// Comes from ProductInfo rather than from the appName argument, which feeds Title instead.
        /// </summary>
        public string AppName => productInfo.ProductDisplayName;


        public ViewModel.DelegateCommand OkCommand { get; }
        public ViewModel.DelegateCommand CopyTextCommand { get; }
        public ViewModel.DelegateCommand OpenUrlCommand { get; }


        readonly ProductInfo productInfo;
        /// <summary>
        /// Path of the switch file: exactly "t" means telemetry is on, and any other content means
        /// off.
        /// </summary>
        readonly string telemetrySwitchPath;
        readonly LicenseWindowFactory windowFactory;
        readonly LicensingVM licensingVM;
        public LicensingVM Licensing => licensingVM;
        readonly string supportUrl;
        public string SupportUrl => supportUrl;
        public string RenewLicenseUrl => licensingVM.RenewLicenseUrl;


        /// <summary>
        /// Cached copy of licensingVM.ActiveLicenseKey, refreshed only at construction and when a
        /// licensing workflow completes; ActiveKey reads this cache.
        /// </summary>
        LicenseKey? activeKey;

        /// <summary>
        /// NeverShow keeps the dialog on the license screen, ShowOnFirstKeyInstall moves to the
        /// telemetry screen after a first key install, and ShowOnly skips the license screen.
        /// </summary>
        public enum TelemetryPromptModes { NeverShow, ShowOnFirstKeyInstall, ShowOnly }

        /// <summary>
        /// Read by onLicensingWorkflowCompleted; it holds the enum default NeverShow until
        /// ShowDialog first sets it.
        /// </summary>
        TelemetryPromptModes telemetryMode;


        public LicenseViewModel(
            string appName,
            Products product,
            string keyFilePath,
            string telemetrySwitchPath,
            LicenseWindowFactory windowFactory,
            string supportUrl)
        {
            productInfo = new ProductInfo( product, appName );
            this.telemetrySwitchPath = telemetrySwitchPath;
            this.windowFactory = windowFactory;
            this.supportUrl = supportUrl;

            // The dependencies hold the license file path and an HttpClient that lives as long as
            // this view model.
            LicensingVMDependencies deps = new LicensingVMDependencies(keyFilePath);
            // Passing onLicensingWorkflowCompleted lets the workflow report completion back here,
            // where the cached key is refreshed and the next screen chosen.
            licensingVM = new LicensingVM(
                            productInfo,
                            deps,
                            Log.Logger,
                            onLicensingWorkflowCompleted
                            );

            // Init runs here so a stored key is available below; ShowDialog may run it again
            // before each license prompt.
            licensingVM.Init();

            OkCommand = Command( _=>ok() );
            CopyTextCommand = Command( copyText );
            OpenUrlCommand = Command( openUrl );
            
            Title = appName;
            try
            {
                // A missing file counts as first run: telemetry defaults on and "t" is written.
                // Assigning the field rather than the property avoids a second write through
                // persistTelemetrySetting.
                if( File.Exists( telemetrySwitchPath ) )
                {
                    isTelemetryEnabled = File.ReadAllText( telemetrySwitchPath  ) == "t";
                }
                else
                {
                    isTelemetryEnabled = true;
                    File.WriteAllText( telemetrySwitchPath, "t" );
                }
            }
            catch {}

            // Taken after Init so AppManager sees any stored key right after construction.
            activeKey = licensingVM.ActiveLicenseKey;
        }


        public KeyLibrary.LicenseKey? ActiveKey => activeKey;


        /// <summary>
        /// telemetryMode must be set before the window opens, because the workflow callback reads
        /// it to decide whether to show the telemetry screen.
        /// </summary>
        public void ShowDialog(TelemetryPromptModes mode, object? ownerWindow = null )
        {
            telemetryMode = mode;
            switch( mode )
            {
            case TelemetryPromptModes.NeverShow:
            case TelemetryPromptModes.ShowOnFirstKeyInstall:
                // onLicensingWorkflowCompleted depends on this initialization to not look like it's happening while the user
                // is pressing the ok button, in which case it's too late to change the page to telemetry.
                if( !licensingVM.HasPendingOperation ) licensingVM.Init();

                IsLicenseKeyScreenVisible = true;
                IsTelemetryScreenVisible = false;
                break;

            case TelemetryPromptModes.ShowOnly:
                IsLicenseKeyScreenVisible = false;
                // Leaves the about screen alone when the caller has already turned it on, as
                // ShowAbout does before calling with ShowOnly.
                if( !IsAboutScreenVisible ) IsTelemetryScreenVisible = true;
                break;
            }

            windowFactory.ShowDialog( this, ownerWindow );
        }


        /// <summary>
        /// Shared by OkCommand and the workflow callback; closing goes through the factory rather
        /// than through a window reference held here.
        /// </summary>
        void ok()
        {
            windowFactory.Close();
        }


        /// <summary>
        /// The command parameter arrives as object. Only strings are copied, and clipboard failures
        /// are logged rather than thrown.
        /// </summary>
        void copyText( object? text )
        {
            if( text is string s )
            {
                try
                {
                    Clipboard.SetText( s );
                }
                catch( Exception e )
                {
                    Log.Error( e, "couldn't write to the clipboard" );
                }
            }
            else
            {
                Log.Error("asked to copy a non-string to the clipboard");
            }
        }


        void openUrl( object? url )
        {
            if( url is string s )
            {
                try
                {
                    // UseShellExecute makes the OS open the URL with its default handler, such as
                    // the browser, instead of trying to run the string as an executable.
                    var procInfo = new ProcessStartInfo()
                    {
                        FileName = s,
                        UseShellExecute = true
                    };
                    Process.Start( procInfo );
                }
                catch( Exception e )
                {
                    Log.Error( e, "couldn't open browser to url '{url}'", url );
                }
            }
            else
            {
                Log.Error("asked to open a non-string url");
            }
        }


        /// <summary>
        /// Writes only when the file disagrees. For example, turning telemetry on while the file
        /// holds "f" rewrites it to "t". Turning it off while the file holds "x" leaves it
        /// unchanged, since anything but "t" already reads as off.
        /// </summary>
        void persistTelemetrySetting( bool newValue )
        {
            try
            {
                if( newValue )
                {
                    if( !File.Exists( telemetrySwitchPath ) || File.ReadAllText( telemetrySwitchPath )  != "t" )
                    {
                        File.WriteAllText( telemetrySwitchPath, "t" );
                    }
                }
                else
                {
                    if( !File.Exists( telemetrySwitchPath ) || File.ReadAllText( telemetrySwitchPath )  == "t" )
                    {
                        File.WriteAllText( telemetrySwitchPath, "f" );
                    }
                }
            }
            catch( Exception e )
            {
                Log.Error( e, "couldn't persist telemetry setting" );
            }
        }


        void onLicensingWorkflowCompleted( bool firstKeyInstalled )
        {
            // Refreshing first means ActiveKey already reflects a new or removed key when
            // AppManager compares raw keys after the dialog.
            activeKey = licensingVM.ActiveLicenseKey;
            // Only the first key install in ShowOnFirstKeyInstall mode moves on to the telemetry
            // page; every other outcome closes the dialog.
            if( telemetryMode == TelemetryPromptModes.ShowOnFirstKeyInstall && firstKeyInstalled )
            {
                IsLicenseKeyScreenVisible = false;
                IsTelemetryScreenVisible = true;
            }
            else ok();
        }


        // this class could probably be refactored so it becomes independent of the LicensingVM class, but for now
        // it's going to do specifically what's needed to implement the dependencies required by LicensingVM
        class LicensingVMDependencies : ILicensingDependencies
        {
            readonly string licenseFilePath;
            /// <summary>
            /// One client per dependencies object, reused for both server posts.
            /// </summary>
            readonly HttpClient httpClient;


            public LicensingVMDependencies( string licenseFilePath )
            {
                this.licenseFilePath = licenseFilePath;
                httpClient = new HttpClient();
            }


            public DateTime NowUtc => DateTime.UtcNow;


            /// <summary>
            /// Works like openUrl but returns success so the workflow can react; null is rejected
            /// before Process.Start.
            /// </summary>
            public bool OpenUrl( string url )
            {
                if( url == null )
                {
                    Log.Error("licensing VM requested a null url to be opened");
                    return false;
                }

                try
                {
                    var procInfo = new ProcessStartInfo()
                    {
                        FileName = url,
                        UseShellExecute = true
                    };
                    Process.Start( procInfo );
                    return true;
                }
                catch( Exception e )
                {
                    Log.Error( e, "couldn't open browser to url '{url}'", url );
                    return false;
                }
            }


            /// <summary>
            /// Property names match the JSON keys exactly; errorCode arrives as a string and is
            /// parsed below.
            /// </summary>
            class ActivationKeysBodyJson
            {
                public string? errorCode { get; set; }
                public string? errorMsg { get; set; }
                public string? activatedKey { get; set; }
                public string? activationId { get; set; }
            }


            public async Task<ActivationKeysResult> PostToActivationKeys(
                string name, string email, string licenseKey, CancellationToken token )
            {
                // Serializing an anonymous object yields the keys licenseKey, name, email and
                // source, with source fixed to "app".
                string parametersJson = JsonConvert.SerializeObject( new { licenseKey, name, email, source = "app" } );
                using var payload = new StringContent( parametersJson, System.Text.Encoding.UTF8, "application/json");
                try
                {
                    // The base address can be overridden by an environment variable. Only the
                    // body's errorCode is used below; the HTTP status is not read.
                    HttpResponseMessage response = await httpClient.PostAsync((Environment.GetEnvironmentVariable("BELROVEL_SERVER_URL") ?? "https://vendor.example") + "/api/v1/activatedKeys", payload, token);
                    string body = await response.Content.ReadAsStringAsync();

                    try
                    {
                        ActivationKeysBodyJson? activationKeyJson = JsonConvert.DeserializeObject<ActivationKeysBodyJson>( body );
                        // A missing or non-numeric errorCode yields 500 with an exception. A null
                        // deserialization result throws on this property read and lands in the
                        // inner catch, which also gives 500.
                        if( activationKeyJson.errorCode == null || !int.TryParse( activationKeyJson.errorCode, out int errorCode ) )
                        {
                            return new ActivationKeysResult( 500, null, null, null, new Exception("activationKeys returned json body without errorCode property") );
                        }

                        // Success needs both the key and the activation ID. With only one present
                        // and no errorMsg, the body is treated as malformed. For example,
                        // errorCode "7" with both fields returns (7, null, key, id, null).
                        if( activationKeyJson.activatedKey != null && activationKeyJson.activationId != null )
                        {
                            return new ActivationKeysResult( errorCode, null, activationKeyJson.activatedKey, activationKeyJson.activationId, null );
                        }
                        else if( activationKeyJson.errorMsg != null )
                        {
                            return new ActivationKeysResult( errorCode, activationKeyJson.errorMsg, null, null, null );
                        }
                        else
                        {
                            return new ActivationKeysResult(errorCode, null, null, null, new Exception("activationKeys returned malformed json body") );
                        }
                    }
                    catch ( Exception e )
                    {
                        // JSON parse failures report code 500 with the exception attached.
                        return new ActivationKeysResult(500, null, null, null, e );
                    }
                }
                catch( Exception e )
                {
                    // Failures from PostAsync or reading the body, including cancellation through
                    // token, also come back as 500 rather than propagating.
                    return new ActivationKeysResult(500, null, null, null, e );
                }
            }


            class WasKeyRenewedBodyJson
            {
                public string? errorCode { get; set; }
                public string? errorMsg { get; set; }
                public string? newLicenseKey { get; set; }
                public string? autoRenew { get; set; }
                public string? endDate { get; set; }
                public string? myBelrovelUrl { get; set; }
                public string? stripeUrl { get; set; }
            }


            public async Task<WasKeyRenewedResult> PostToWasKeyRenewed(
                string expiredLicenseKey, CancellationToken token )
            {
                string parametersJson = "{\"key\": \"" + expiredLicenseKey + "\"}";
                using var payload = new StringContent( parametersJson, System.Text.Encoding.UTF8, "application/json");
                try
                {
                    HttpResponseMessage response = await httpClient.PostAsync((Environment.GetEnvironmentVariable("BELROVEL_SERVER_URL") ?? "https://vendor.example") + "/api/v1/subscription", payload, token);
                    string body = await response.Content.ReadAsStringAsync();

                    try
                    {
                        WasKeyRenewedBodyJson renewalJson = JsonConvert.DeserializeObject<WasKeyRenewedBodyJson>( body );
                        if( renewalJson.errorCode == null || !int.TryParse( renewalJson.errorCode, out int errorCode ) )
                        {
                            return new WasKeyRenewedResult(500, null, null, null, null, null, null, new Exception("wasKeyRenewed returned json body without errorCode property") );
                        }

                        // A non-empty newLicenseKey wins even if errorMsg is also set. Empty
                        // strings count as absent here, unlike the null checks in
                        // PostToActivationKeys.
                        if( !string.IsNullOrEmpty(renewalJson.newLicenseKey) )
                        {
                            return new WasKeyRenewedResult(
                                    errorCode, null, renewalJson.newLicenseKey, renewalJson.autoRenew, renewalJson.endDate,
                                    renewalJson.myBelrovelUrl, renewalJson.stripeUrl, null );
                        }
                        if( !string.IsNullOrEmpty(renewalJson.errorMsg) )
                        {
                            return new WasKeyRenewedResult(errorCode, renewalJson.errorMsg, null, null, null, null, null, null );
                        }
                        else
                        {
                            return new WasKeyRenewedResult(errorCode, null, null, null, null, null, null, new Exception("wasKeyRenewed returned malformed json body") );
                        }
                    }
                    catch ( Exception e )
                    {
                        return new WasKeyRenewedResult(500, null, null, null, null, null, null, e );
                    }
                }
                catch( Exception e )
                {
                    return new WasKeyRenewedResult(500, null, null, null, null, null, null, e );
                }
            }


            /// <summary>
            /// Any clipboard failure becomes null.
            /// </summary>
            public string? ReadClipboard()
            {
                try { return Clipboard.GetText(); }
                catch { return null; }
            }


            /// <summary>
            /// The flags separate three outcomes: (false, null, null) when the file is missing,
            /// (true, null, contents) on success, and (true, exception, null) when the file exists
            /// but can't be read.
            /// </summary>
            public ReadLicenseFileResult ReadLicenseFile()
            {
                if( !File.Exists( licenseFilePath ) ) return new ReadLicenseFileResult(false, null, null);

                try
                {
                    string contents = File.ReadAllText(licenseFilePath);
                    return new ReadLicenseFileResult(true, null, contents);
                }
                catch( Exception e )
                {
                    return new ReadLicenseFileResult(true, e, null);
                }
            }


            /// <summary>
            /// Null is refused and logged; success is reported as a bool rather than thrown.
            /// </summary>
            public bool WriteClipboard(string? contents)
            {
                if( contents == null )
                {
                    Log.Error("licensing VM requested writing null to the clipboard");
                    return false;
                }

                try
                {
                    Clipboard.SetText( contents );
                    return true;
                }
                catch( Exception e )
                {
                    Log.Error( e, "couldn't write to the clipboard");
                    return false;
                }
            }


            /// <summary>
            /// Overwrites the whole file; failures are logged and reported as false.
            /// </summary>
            public bool WriteLicenseFile(string contents)
            {
                try
                {
                    File.WriteAllText( licenseFilePath, contents );
                    return true;
                }
                catch( Exception e )
                {
                    Log.Error( e, "couldn't write license file at {path}", licenseFilePath );
                    return false;
                }
            }
        }
    }
}
