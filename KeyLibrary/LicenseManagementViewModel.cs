/*
 * Drives a multi-screen license dialog by moving the Screen property through key entry, name and
 * email entry, online or manual activation, and result screens. The constructor receives every
 * outside effect as a delegate: reading and writing the license file, clipboard access, opening a
 * URL and logging. Server calls go through the web activator. Init reads the stored license and
 * picks the first screen, and then Submit and the commands act on whichever screen is current. A
 * successful key or activation is stored as Base64 of "rawKey,id", which getStoredKey reads back.
 */
using System;
using System.Net;
using System.Linq;
using System.Text;
using System.Windows.Input;
using System.Reflection;
using System.ComponentModel;
using System.Threading.Tasks;
using KeyLibrary.New;

namespace KeyLibrary
{
    /// <summary>
    /// Bindable state for the dialog. Each property setter raises PropertyChanged only when the new
    /// value differs from the old one, so assigning the same value again causes no UI update.
    /// </summary>
    public class LicenseManagementViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Init, showLicenseInfo and a key that parsed but is unactivated set this to true. exit
        /// and a successful trial key set it to false.
        /// </summary>
        public bool IsVisible
        {
            get { return isVisible; }
            set
            {
                if (isVisible != value)
                {
                    isVisible = value;
                    onPropertyChanged(nameof(IsVisible));
                }
            }
        }

        /// <summary>
        /// The navigation state that canSubmit, submit and goBack switch on. A null value matches
        /// none of their cases, so nothing can be submitted until a screen is chosen.
        /// </summary>
        public LicenseManagementScreens? Screen
        {
            get { return screen; }
            set
            {
                if (screen != value)
                {
                    // This runs before the new value is stored, so PreviousScreen holds the screen
                    // being left. It only updates on a real change, so assigning the current
                    // screen again keeps the older previous value.
                    PreviousScreen = screen;
                    screen = value;
                    onPropertyChanged(nameof(Screen));
                    // CanNavigateToActivationCodeEntry has no setter of its own and depends on
                    // Screen and PreviousScreen, so its change is announced here.
                    onPropertyChanged(nameof(CanNavigateToActivationCodeEntry));
                }
            }
        }
        private bool isVisible;
        private LicenseManagementScreens? screen;

        /// <summary>
        /// Only showLicenseInfo assigns this, setting it to true. No other path changes it.
        /// </summary>
        public bool CanExit
        {
            get { return canExit; }
            set
            {
                if (canExit != value)
                {
                    canExit = value;
                    onPropertyChanged(nameof(CanExit));
                }
            }
        }
        private bool canExit;

        /// <summary>
        /// Computed on each read; see canGoToActivationCodeEntry.
        /// </summary>
        public bool CanNavigateToActivationCodeEntry => canGoToActivationCodeEntry();

        public string SubmittedKeyOrCode
        {
            get { return submittedKeyOrCode; }
            set
            {
                if (submittedKeyOrCode != value)
                {
                    submittedKeyOrCode = value;
                    onPropertyChanged(nameof(SubmittedKeyOrCode));
                    // Editing any submitted field clears the current error, so a validation
                    // message disappears once the user starts correcting the input.
                    ErrorMessage = "";
                }
            }
        }
        private string submittedKeyOrCode;

        public string SubmittedActivationCode
        {
            get { return submittedActivationCode; }
            set
            {
                if (submittedActivationCode != value)
                {
                    submittedActivationCode = value;
                    onPropertyChanged(nameof(SubmittedActivationCode));
                    ErrorMessage = "";
                }
            }
        }
        private string submittedActivationCode;

        public string SubmittedName
        {
            get { return submittedName; }
            set
            {
                if (submittedName != value)
                {
                    submittedName = value;
                    onPropertyChanged(nameof(SubmittedName));
                    ErrorMessage = "";
                }
            }
        }
        private string submittedName;

        public string SubmittedEmail
        {
            get { return submittedEmail; }
            set
            {
                if (submittedEmail != value)
                {
                    submittedEmail = value;
                    onPropertyChanged(nameof(SubmittedEmail));
                    ErrorMessage = "";
                }
            }
        }
        private string submittedEmail;

        /// <summary>
        /// The title of the key-entry screen. Init takes it from isNewKeyRequired, and enterNewKey
        /// sets a fixed title.
        /// </summary>
        public string EnterAKeyHeader
        {
            get { return enterAKeyHeader; }
            set
            {
                if (enterAKeyHeader != value)
                {
                    enterAKeyHeader = value;
                    onPropertyChanged(nameof(EnterAKeyHeader));
                }
            }
        }
        private string enterAKeyHeader;

        /// <summary>
        /// On Init this is true only when isNewKeyRequired supplied a reason, meaning something
        /// expired. A first-run welcome leaves it false, and enterNewKey sets it true.
        /// </summary>
        public bool IsEnteringANewKey
        {
            get { return isEnteringANewKey; }
            set
            {
                if (isEnteringANewKey != value)
                {
                    isEnteringANewKey = value;
                    onPropertyChanged(nameof(IsEnteringANewKey));
                }
            }
        }
        private bool isEnteringANewKey;

        /// <summary>
        /// Init leaves this null for the welcome cases, while enterNewKey sets it to an empty
        /// string.
        /// </summary>
        public string ReasonKeyIsRequired
        {
            get { return reasonKeyIsRequired; }
            set
            {
                if (reasonKeyIsRequired != value)
                {
                    reasonKeyIsRequired = value;
                    onPropertyChanged(nameof(ReasonKeyIsRequired));
                }
            }
        }
        private string reasonKeyIsRequired;

        /// <summary>
        /// Filled from the server's message when activation returns error code 403.
        /// </summary>
        public string ReasonActivationDenied
        {
            get { return reasonActivationDenied; }
            set
            {
                if (reasonActivationDenied != value)
                {
                    reasonActivationDenied = value;
                    onPropertyChanged(nameof(ReasonActivationDenied));
                }
            }
        }
        private string reasonActivationDenied;

        public string ErrorMessage
        {
            get { return errorMessage; }
            set
            {
                if (errorMessage != value)
                {
                    errorMessage = value;
                    onPropertyChanged(nameof(ErrorMessage));
                }
            }
        }
        private string errorMessage;

        /// <summary>
        /// Holds the activation URL that beginWebActivation builds, so the WebActivation screen can
        /// show it or copy it again.
        /// </summary>
        public string WebActivationUrl
        {
            get { return webActivationUrl; }
            set
            {
                if (webActivationUrl != value)
                {
                    webActivationUrl = value;
                    onPropertyChanged(nameof(WebActivationUrl));
                }
            }
        }
        private string webActivationUrl;

        /// <summary>
        /// The Display* properties are written together by setDisplayProperties. DisplayOwner is
        /// also written by persistKey.
        /// </summary>
        public bool DisplayIsTrial
        {
            get { return displayIsTrial; }
            set
            {
                if (displayIsTrial != value)
                {
                    displayIsTrial = value;
                    onPropertyChanged(nameof(DisplayIsTrial));
                }
            }
        }
        private bool displayIsTrial;

        public string DisplayKeyDescription
        {
            get { return displayKeyDescription; }
            set
            {
                if (displayKeyDescription != value)
                {
                    displayKeyDescription = value;
                    onPropertyChanged(nameof(DisplayKeyDescription));
                }
            }
        }
        private string displayKeyDescription;

        public string DisplayKey
        {
            get { return displayKey; }
            set
            {
                if (displayKey != value)
                {
                    displayKey = value;
                    onPropertyChanged(nameof(DisplayKey));
                }
            }
        }
        private string displayKey;

        public string DisplayExpirationDescription
        {
            get { return displayExpirationDescription; }
            set
            {
                if (displayExpirationDescription != value)
                {
                    displayExpirationDescription = value;
                    onPropertyChanged(nameof(DisplayExpirationDescription));
                }
            }
        }
        private string displayExpirationDescription;

        public string DisplayExpiration
        {
            get { return displayExpiration; }
            set
            {
                if (displayExpiration != value)
                {
                    displayExpiration = value;
                    onPropertyChanged(nameof(DisplayExpiration));
                }
            }
        }
        private string displayExpiration;

        public string DisplayOwnerDescription
        {
            get { return displayOwnerDescription; }
            set
            {
                if (displayOwnerDescription != value)
                {
                    displayOwnerDescription = value;
                    onPropertyChanged(nameof(DisplayOwnerDescription));
                }
            }
        }
        private string displayOwnerDescription;

        public string DisplayOwner
        {
            get { return displayOwner; }
            set
            {
                if (displayOwner != value)
                {
                    displayOwner = value;
                    onPropertyChanged(nameof(DisplayOwner));
                }
            }
        }
        private string displayOwner;

        public string AppVersion
        {
            get { return appVersion; }
            set
            {
                if (appVersion != value)
                {
                    appVersion = value;
                    onPropertyChanged(nameof(AppVersion));
                }
            }
        }
        /// <summary>
        /// Replaced by the constructor's version argument, which must not be null.
        /// </summary>
        private string appVersion = "?";

        public ICommand ShowLicenseInfoCommand { get; }
        public ICommand EnterNewKeyCommand { get; }
        public ICommand SubmitCommand { get; }
        public ICommand BeginWebActivationCommand { get; }
        public ICommand BackCommand { get; }
        public ICommand ExitCommand { get; }
        public ICommand OpenBrowserCommand { get; }
        public ICommand CopyTextCommand { get; }
        public ICommand GoToActivationCodeEntryCommand { get; }

        /// <summary>
        /// Compared against each key's Products list to decide whether a key is valid for this
        /// application.
        /// </summary>
        private readonly Products product;
        private readonly string productDisplayName;
        private readonly string productDisplayVersion;
        /// <summary>
        /// A fixed point in time given at construction. Every trial, subscription, code and
        /// days-left check uses it instead of reading the clock again.
        /// </summary>
        private readonly DateTime now;
        /// <summary>
        /// Optional. When it is null, the maintenance-expiry checks for perpetual keys are skipped
        /// entirely.
        /// </summary>
        private readonly DateTime? appBuildDate;
        private readonly WebActivator webActivator;
        private readonly Func<ReadLicenseFileResult> readLicenseFile;
        private readonly Func<string, LicenseFileWriteResult> writeLicenseFile;
        private readonly Func<string> readClipboard;
        private readonly Action<string> writeClipboard;
        private readonly Action<string> openUrl;
        /// <summary>
        /// Never null after construction, because a null argument is replaced with a delegate that
        /// does nothing.
        /// </summary>
        private readonly Action<LogRequest> log;

        /// <summary>
        /// The key waiting for activation, set by Init or submitKey. attemptAutomaticActivation and
        /// beginWebActivation read its RawKey, so it must be set before either runs.
        /// </summary>
        private LicenseKey LicenseKey { get; set; }
        /// <summary>
        /// Set after a pasted activation code passes isActivationCodeAcceptable, just before
        /// switching to ValidateActivatedEmail. submitActivatedEmail reads it there.
        /// </summary>
        private ActivationCode ActivationCode { get; set; }
        /// <summary>
        /// Written by the Screen setter and read by goBack, canGoToActivationCodeEntry and
        /// submitActivationCodeFromDedicatedScreen to tell how the current screen was reached.
        /// </summary>
        private LicenseManagementScreens? PreviousScreen { get; set; }

        /// <summary>
        /// All delegates except log are required, and so are productDisplayName and version. The
        /// four submitted fields start as empty strings so later Trim calls and email comparisons
        /// never see null.
        /// </summary>
        public LicenseManagementViewModel(Products product, string productDisplayName, DateTime now, DateTime? appBuildDate, WebActivator webActivator, Func<ReadLicenseFileResult> readLicenseFile, Func<string, LicenseFileWriteResult> writeLicenseFile, Func<string> readClipboard, Action<string> writeClipboard, Action<string> openUrl, Action<LogRequest> log, string version)
        {
            if (productDisplayName == null) { throw new ArgumentNullException(nameof(productDisplayName)); }
            if (webActivator == null) { throw new ArgumentNullException(nameof(webActivator)); }
            if (readLicenseFile == null) { throw new ArgumentNullException(nameof(readLicenseFile)); }
            if (writeLicenseFile == null) { throw new ArgumentNullException(nameof(writeLicenseFile)); }
            if (readClipboard == null) { throw new ArgumentNullException(nameof(readClipboard)); }
            if (writeClipboard == null) { throw new ArgumentNullException(nameof(writeClipboard)); }
            if (openUrl == null) { throw new ArgumentNullException(nameof(openUrl)); }
            if (version == null) { throw new ArgumentNullException(nameof(version)); }
            this.product = product;
            this.productDisplayName = productDisplayName;
            this.now = now;
            this.appBuildDate = appBuildDate;
            this.webActivator = webActivator;
            this.readLicenseFile = readLicenseFile;
            this.writeLicenseFile = writeLicenseFile;
            this.readClipboard = readClipboard;
            this.writeClipboard = writeClipboard;
            this.openUrl = openUrl;
            this.log = log ?? (req => { });
            this.appVersion = version;
            SubmittedKeyOrCode = "";
            SubmittedName = "";
            SubmittedEmail = "";
            SubmittedActivationCode = "";

            ShowLicenseInfoCommand = new DelegateCommand(p => showLicenseInfo());
            EnterNewKeyCommand = new DelegateCommand(p => enterNewKey());
            // Submit is the only command here whose availability depends on state: canSubmit
            // decides per screen whether it can run.
            SubmitCommand = new DelegateCommand(async p => await submit(), p => canSubmit(), this);
            BeginWebActivationCommand = new DelegateCommand(p => beginWebActivation());
            BackCommand = new DelegateCommand(p => goBack());
            ExitCommand = new DelegateCommand(p => exit());
            // A parameter that is not a string becomes null through the "as" cast, and
            // launchBrowser ignores null. copyText works the same way.
            OpenBrowserCommand = new DelegateCommand(p => launchBrowser(p as string));
            CopyTextCommand = new DelegateCommand(p => copyText(p as string));
            GoToActivationCodeEntryCommand = new DelegateCommand(p => goToActivationCodeEntry(), p => canGoToActivationCodeEntry(), this);
        }

        /// <summary>
        /// Each read calls readLicenseFile again. The result is null when the file is missing,
        /// unreadable or holds an invalid key.
        /// </summary>
        public LicenseKey AcceptedLicenseKey => getStoredKey().Item1;
        public string AcceptedActivationId => getStoredKey().Item2;

        /// <summary>
        /// Picks one of three starts. If a new key is required, the dialog opens on EnterAKey. If
        /// the stored key is a paid, multi-user key that is not yet activated, it opens on
        /// EnterNameAndEmail. Otherwise only the display properties are filled and IsVisible stays
        /// as it was, so the dialog does not open.
        /// </summary>
        public void Init()
        {
            var oldStorage = getStoredKey();
            var oldKey = getStoredKey().Item1;
            var requirement = isNewKeyRequired(oldKey);
            if (requirement.Item1)
            {
                // Fills the entry box before the screen appears, so a key or code already on the
                // clipboard needs no pasting.
                prepopulateKeyFromClipboard();
                Screen = LicenseManagementScreens.EnterAKey;
                EnterAKeyHeader = requirement.Item2;
                ReasonKeyIsRequired = requirement.Item3;
                // Example: an expired trial yields the reason "your trial expired on ...", which
                // makes this true. A missing file yields a null reason, which makes it false.
                IsEnteringANewKey = requirement.Item3 != null;
                IsVisible = true;
            }
            else if (!oldKey.IsActivated && oldKey.IsTrial == false && oldKey.NumUsers > 0)
            {
                // oldKey cannot be null here, because a null key makes isNewKeyRequired return
                // true. It is kept so attemptAutomaticActivation can send its raw key.
                LicenseKey = oldKey;
                Screen = LicenseManagementScreens.EnterNameAndEmail;
                IsVisible = true;
            }
            else
            {
                // The stored id is empty for a file holding a plain raw key. The null-coalescing
                // guard only matters if getStoredKey ever returns a null id.
                setDisplayProperties(oldKey, oldStorage.Item2 ?? "");
            }
        }

        /// <summary>
        /// The public entry point applies the same check as SubmitCommand. When submitting is not
        /// allowed, it returns an already-completed task and does nothing.
        /// </summary>
        public Task Submit() => canSubmit() ? submit() : Task.FromResult(0);

        private void goToActivationCodeEntry()
        {
            ErrorMessage = "";
            Screen = LicenseManagementScreens.EnterACode;
        }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, this is true on AutomaticActivationFailed, or
        /// on EnterNameAndEmail when that screen was the first one shown (previous is null) or was
        /// returned to from EnterACode. Example: going from EnterAKey to EnterNameAndEmail gives a
        /// previous screen of EnterAKey, so the result is false.
        /// </summary>
        private bool canGoToActivationCodeEntry()
        {
            return Screen == LicenseManagementScreens.AutomaticActivationFailed
                || Screen == LicenseManagementScreens.EnterNameAndEmail && (PreviousScreen == null || PreviousScreen == LicenseManagementScreens.EnterACode);
        }

        /// <summary>
        /// Trial keys show the raw key itself. Other keys show the activation id in that slot,
        /// which is "none" for keys stored without activation.
        /// </summary>
        private void setDisplayProperties(LicenseKey key, string id)
        {
            if (key.IsTrial)
            {
                DisplayIsTrial = true;
                DisplayKeyDescription = "Trial Key";
                DisplayKey = key.RawKey;
                DisplayOwnerDescription = "Trial For";
                DisplayOwner = key.Name;
                DisplayExpirationDescription = "Trial Expires On";
                if (!key.Expiration.HasValue)
                {
                    DisplayExpiration = "N/A";
                }
                else
                {
                    // The cast truncates TotalDays toward zero, so 10.7 days remaining shows as
                    // 10. A date already in the past gives null, and then no "days left" suffix is
                    // added.
                    int? daysLeft = key.Expiration < now ? null : (int?)(key.Expiration.Value - now).TotalDays;
                    var daysLeftDescription = daysLeft == null ? "" : $" ({daysLeft} days left)";
                    DisplayExpiration = key.Expiration.Value.ToShortDateString() + daysLeftDescription;
                }
            }
            else
            {
                DisplayIsTrial = false;
                DisplayKeyDescription = "Activation Id";
                DisplayKey = id;
                DisplayOwnerDescription = "Licensed To";
                DisplayOwner = key.Name;
                if (key.IsSubscription)
                {
                    DisplayExpirationDescription = "Subscription Expires On";
                }
                else
                {
                    DisplayExpirationDescription = "Maintenance Expires On";
                }
                // A non-trial key with no expiration shows "N/A" regardless of whether it is a
                // subscription.
                DisplayExpiration = key.Expiration.HasValue ? key.Expiration.Value.ToShortDateString() : "N/A";
            }
        }

        /// <summary>
        /// Decides per screen whether the submitted fields are filled enough to try. The success
        /// screens always return true because submitting there just closes the dialog. Screens not
        /// listed, such as Activating, CurrentKeyInfo, LicenseKeyNotFound and ActivationDenied, and
        /// a null Screen all fall to false.
        /// </summary>
        private bool canSubmit()
        {
            switch (Screen)
            {
                case LicenseManagementScreens.EnterAKey: return !string.IsNullOrWhiteSpace(SubmittedKeyOrCode);
                case LicenseManagementScreens.EnterNameAndEmail: return !string.IsNullOrWhiteSpace(SubmittedName) && !string.IsNullOrWhiteSpace(SubmittedEmail);
                case LicenseManagementScreens.WebActivation: return !string.IsNullOrWhiteSpace(SubmittedActivationCode);
                case LicenseManagementScreens.ValidateActivatedEmail: return !string.IsNullOrWhiteSpace(SubmittedEmail);
                case LicenseManagementScreens.AutomaticActivationFailed: return true;
                case LicenseManagementScreens.EnterACode: return !string.IsNullOrWhiteSpace(SubmittedActivationCode);
                case LicenseManagementScreens.TrialIsSuccess:
                case LicenseManagementScreens.ActivationIsSuccess:
                case LicenseManagementScreens.EasyLicenseIsSuccess:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Clears any old error before dispatching, so each attempt starts clean. On
        /// AutomaticActivationFailed, submitting retries the server call with the same key, name
        /// and email.
        /// </summary>
        private async Task submit()
        {
            ErrorMessage = "";
            switch (Screen)
            {
                case LicenseManagementScreens.EnterAKey: submitKey(); break;
                case LicenseManagementScreens.EnterNameAndEmail: await attemptAutomaticActivation(); break;
                case LicenseManagementScreens.WebActivation: submitActivationCode(); break;
                case LicenseManagementScreens.ValidateActivatedEmail: submitActivatedEmail(); break;
                case LicenseManagementScreens.AutomaticActivationFailed: await attemptAutomaticActivation(); break;
                case LicenseManagementScreens.EnterACode: submitActivationCodeFromDedicatedScreen(); break;
                case LicenseManagementScreens.TrialIsSuccess:
                case LicenseManagementScreens.ActivationIsSuccess:
                case LicenseManagementScreens.EasyLicenseIsSuccess:
                    exit(); break;
            }
        }

        /// <summary>
        /// When the code screen was opened from EnterNameAndEmail, the code is only checked for
        /// acceptability and the user then confirms the email on ValidateActivatedEmail. When it
        /// was opened from any other screen, submitActivationCode runs instead, which compares the
        /// code's email with the SubmittedEmail already entered.
        /// </summary>
        private void submitActivationCodeFromDedicatedScreen()
        {
            if (PreviousScreen == LicenseManagementScreens.EnterNameAndEmail)
            {
                try
                {
                    var submittedCode = new ActivationCode(SubmittedActivationCode.Trim());
                    var codeAcceptability = isActivationCodeAcceptable(submittedCode);
                    if (!codeAcceptability.Item1)
                    {
                        ErrorMessage = codeAcceptability.Item2;
                        return;
                    }
                    // Stored for submitActivatedEmail, which reads it after the screen change
                    // below.
                    ActivationCode = submittedCode;
                    Screen = LicenseManagementScreens.ValidateActivatedEmail;
                }
                catch (BadCodeException e)
                {
                    log(new LogRequest($"entered key or code '{SubmittedKeyOrCode}' is not an activation code ({e.Reason}: {e.Message})"));
                    ErrorMessage = ReadDescription(LicenseManagementMessages.InvalidLicenseKeyOrActivationCode);
                }
            }
            else
            {
                submitActivationCode();
            }
        }

        private void showLicenseInfo()
        {
            // Called from ShowLicenseInfoCommand to open the dialog on the current license
            // details, with exiting allowed.
            PreviousScreen = null;
            Screen = LicenseManagementScreens.CurrentKeyInfo;
            CanExit = true;
            IsVisible = true;
        }

        /// <summary>
        /// Starts a user-requested key replacement from any screen. Unlike Init, it always marks
        /// entry as a new key and sets an empty reason.
        /// </summary>
        private void enterNewKey()
        {
            prepopulateKeyFromClipboard();
            Screen = LicenseManagementScreens.EnterAKey;
            EnterAKeyHeader = "Enter New Key";
            IsEnteringANewKey = true;
            ReasonKeyIsRequired = "";
            ErrorMessage = "";
        }

        /// <summary>
        /// Hides the dialog but leaves Screen unchanged, so the next showing starts from whatever
        /// screen a later call sets.
        /// </summary>
        private void exit()
        {
            ErrorMessage = "";
            IsVisible = false;
        }

        /// <summary>
        /// Returns the text of the member's DescriptionAttribute, or the member's name when it has
        /// none. The value must be a single named member of T, since GetField looks up a field by
        /// the ToString text.
        /// </summary>
        public static string ReadDescription<T>(T enumMember)
        {
            var t = typeof(T);
            var fieldInfo = t.GetField(enumMember.ToString());
            var attributes = (System.ComponentModel.DescriptionAttribute[])fieldInfo.GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false);
            return attributes.Length > 0 ? attributes[0].Description : enumMember.ToString();
        }

        /// <summary>
        /// Tries the clipboard text first as an activation code and then as a license key, and
        /// fills SubmittedKeyOrCode with the first one that parses. If reading fails or neither
        /// format parses, the field keeps its previous value.
        /// </summary>
        private void prepopulateKeyFromClipboard()
        {
            string clipboardContents;
            // A null clipboard result stays null here and simply fails both parses below.
            try { clipboardContents = readClipboard()?.Trim(); } catch { return; }
            try
            {
                var code = new ActivationCode(clipboardContents);
                SubmittedKeyOrCode = code.RawCode.Trim();
                return;
            }
            catch { }
            try
            {
                var key = new LicenseKey(clipboardContents);
                SubmittedKeyOrCode = key.RawKey.Trim();
            }
            catch { }
        }

        /// <summary>
        /// Returns (key, id), with both null when nothing usable is stored. For example, the Base64
        /// of "K1,none" decodes and splits into key K1 and id "none". Text that is not valid Base64
        /// is parsed as a plain raw key with an empty id. Decoded text must split into exactly two
        /// parts, so neither the key nor the id may contain a comma.
        /// </summary>
        private Tuple<LicenseKey, string> getStoredKey()
        {
            var oldLicenseFile = readLicenseFile();
            if (oldLicenseFile == null || oldLicenseFile.FileContents == null)
            {
                return Tuple.Create<LicenseKey, string>(null, null);
            }
            string decodedFileContents = null;
            try { decodedFileContents = Encoding.UTF8.GetString(Convert.FromBase64String(oldLicenseFile.FileContents)); }
            catch { log(new LogRequest($"license file contents '{oldLicenseFile.FileContents}' could not be decoded")); }
            if (decodedFileContents != null)
            {
                // The result of decoding is not reused for the plain-key fallback: once Base64
                // decoding succeeds, only the comma format is accepted.
                var fileContentsParts = decodedFileContents.Split(',');
                if (fileContentsParts.Length != 2)
                {
                    log(new LogRequest($"decoded license file contents '{oldLicenseFile.FileContents}' is not in the correct comma-delimted format", addToExceptionLog:true));
                    return Tuple.Create<LicenseKey, string>(null, null);
                }
                try { return Tuple.Create(new LicenseKey(fileContentsParts[0]), fileContentsParts[1]); }
                catch (BadKeyException e) { log(new LogRequest($"decoded key '{fileContentsParts[0]}' is not valid because ({e.Reason}: {e.Message})", addToExceptionLog:true)); }
                return Tuple.Create<LicenseKey, string>(null, null);
            }
            try { return Tuple.Create(new LicenseKey(oldLicenseFile.FileContents), ""); }
            catch (BadKeyException e2) { log(new LogRequest($"undecoded license file contents '{oldLicenseFile.FileContents}' is not a valid lk ({e2.Reason}: {e2.Message})", addToExceptionLog: true)); }
            return Tuple.Create<LicenseKey, string>(null, null);
        }

        /// <summary>
        /// Returns (required, header, reason), with a null reason for the welcome cases.
        /// Comparisons with a null Expiration are false, so a trial or subscription without an
        /// expiration is never treated as expired here.
        /// </summary>
        private Tuple<bool, string, string> isNewKeyRequired(LicenseKey oldKey)
        {
            if (oldKey == null)
            {
                return Tuple.Create(true, "Welcome to " + productDisplayName + "!", (string)null);
            }
            if (!oldKey.Products.Contains(product))
            {
                return Tuple.Create(true, "Welcome to " + productDisplayName + "!", (string)null);
            }
            if (oldKey.IsTrial && oldKey.Expiration < now)
            {
                return Tuple.Create(true, "Please Purchase " + productDisplayName + ".", "We're sorry, your trial expired on " + oldKey.Expiration.Value.ToShortDateString() + ".");
            }
            else if (oldKey.IsSubscription && oldKey.Expiration < now)
            {
                return Tuple.Create(true, "Please Renew " + productDisplayName + ".", "We're sorry, your subscription expired on " + oldKey.Expiration.Value.ToShortDateString() + ".");
            }
            else if (!oldKey.IsTrial && !oldKey.IsSubscription && oldKey.Expiration != null && appBuildDate != null && oldKey.Expiration < appBuildDate)
            {
                return Tuple.Create(true, "Please Renew " + productDisplayName + ".", ReadDescription(LicenseManagementMessages.MaintenanceExpired));
            }
            else
            {
                return Tuple.Create<bool, string, string>(false, null, null);
            }
        }

        /// <summary>
        /// Handles the combined entry box. The text is tried as an activation code first. If it
        /// parses, it is either accepted, moving to ValidateActivatedEmail, or rejected with a
        /// message, and the key parse is skipped. Only a BadCodeException falls through to parsing
        /// the text as a license key.
        /// </summary>
        private void submitKey()
        {
            try
            {
                var submittedCode = new ActivationCode(SubmittedKeyOrCode.Trim());
                var codeAcceptability = isActivationCodeAcceptable(submittedCode);
                if (!codeAcceptability.Item1)
                {
                    ErrorMessage = codeAcceptability.Item2;
                    return;
                }
                ActivationCode = submittedCode;
                Screen = LicenseManagementScreens.ValidateActivatedEmail;
                return;
            }
            catch (BadCodeException e)
            {
                log(new LogRequest($"entered key or code '{SubmittedKeyOrCode}' is not an activation code ({e.Reason}: {e.Message})"));
            }

            var errorMessageNotKey = ReadDescription(LicenseManagementMessages.InvalidLicenseKeyOrActivationCode);
            LicenseKey key;
            try { key = new LicenseKey(SubmittedKeyOrCode.Trim()); }
            catch (BadKeyException e)
            {
                log(new LogRequest($"entered key or code '{SubmittedKeyOrCode}' is not a license key either ({e.Reason}: {e.Message})", addToExceptionLog: true));
                ErrorMessage = errorMessageNotKey;
                return;
            }

            // A key that is already activated is refused with the same generic invalid-key message
            // as text that does not parse.
            if (key.IsActivated)
            {
                log(new LogRequest($"entered key '{key.RawKey}' is already activated", addToExceptionLog:true));
                ErrorMessage = errorMessageNotKey;
            }
            else if (!key.Products.Contains(product))
            {
                log(new LogRequest($"entered key '{key.RawKey}' is for {key.Products.First()}", addToExceptionLog:true));
                ErrorMessage = ReadDescription(LicenseManagementMessages.DifferentProduct);
            }
            else if (key.IsTrial)
            {
                if (key.Expiration < now)
                {
                    log(new LogRequest($"entered key '{key.RawKey}' is for an expired trial key", addToExceptionLog: true));
                    ErrorMessage = ReadDescription(LicenseManagementMessages.TrialKeyExpired);
                }
                else
                {
                    // Reads the license file again to see whether a key is already stored. A trial
                    // key may replace it only when the trial key allows overwriting.
                    var oldKey = getStoredKey().Item1;
                    if (oldKey != null && !key.CanOverwriteKey)
                    {
                        log(new LogRequest($"entered key '{key.RawKey}' is a trial key that cannot overwrite current key {oldKey.RawKey}", addToExceptionLog: true));
                        ErrorMessage = ReadDescription(LicenseManagementMessages.TrialNoOverwriteExpired);
                    }
                    else
                    {
                        setDisplayProperties(key, "");
                        // Trial keys need no activation, so they are stored with id "none" and the
                        // dialog closes without showing a success screen.
                        persistKey(key.RawKey, "none", key.Name);
                        IsVisible = false;
                    }
                }
            }
            else
            {
                // A subscription key without an expiration passes this check, because the
                // comparison with null is false.
                if (key.IsSubscription)
                {
                    if (key.Expiration < now)
                    {
                        log(new LogRequest($"entered key '{key.RawKey}' is an expired subscription key", addToExceptionLog: true));
                        ErrorMessage = ReadDescription(LicenseManagementMessages.LicenseExpired);
                        return;
                    }
                }
                else if (key.Expiration != null && appBuildDate != null && key.Expiration < appBuildDate)
                {
                    log(new LogRequest($"entered key '{key.RawKey}' is an expired full/maintenance key", addToExceptionLog: true));
                    ErrorMessage = "We're sorry, the maintenance plan associated with that key expired on " + key.Expiration.Value.ToShortDateString() + " and the key will not work with this version of " + productDisplayName + ". Please purchase a subscription.";
                    return;
                }
                // Kept so the name-and-email screen and web activation can use the raw key.
                LicenseKey = key;
                // A key with zero users needs no activation. It is stored immediately with id
                // "none" and the success screen is shown.
                if (key.NumUsers == 0)
                {
                    Screen = LicenseManagementScreens.EasyLicenseIsSuccess;
                    setDisplayProperties(key, "");
                    persistKey(key.RawKey, "none", key.Name);
                }
                else
                {
                    Screen = LicenseManagementScreens.EnterNameAndEmail;
                }
            }
        }

        /// <summary>
        /// Runs the checks in order and returns the message of the first one that fails, or (true,
        /// null) if none fail. The code's own expiration is checked first, separately from the
        /// expiration of the key embedded in it. Trial keys can never be activated through a code.
        /// </summary>
        private Tuple<bool, string> isActivationCodeAcceptable(ActivationCode code)
        {
            if (code.Expiration < now)
            {
                return Tuple.Create(false, "We're sorry, that Activation Code has expired. Please re-enter your License Key to activate " + productDisplayName + ".");
            }
            else if (!code.LicenseKey.Products.Contains(product))
            {
                return Tuple.Create(false, ReadDescription(LicenseManagementMessages.DifferentProduct));
            }
            else if (code.LicenseKey.IsTrial)
            {
                return Tuple.Create(false, ReadDescription(LicenseManagementMessages.ActivationInvalid));
            }
            else if (code.LicenseKey.IsSubscription && code.LicenseKey.Expiration < now)
            {
                return Tuple.Create(false, ReadDescription(LicenseManagementMessages.LicenseExpired));
            }
            else if (!code.LicenseKey.IsSubscription && code.LicenseKey.Expiration != null && appBuildDate != null && code.LicenseKey.Expiration < appBuildDate)
            {
                return Tuple.Create(false, ReadDescription(LicenseManagementMessages.LicenseExpired));
            }
            return Tuple.Create<bool, string>(true, null);
        }

        /// <summary>
        /// Validates a pasted activation code against the email already entered. Matching uses
        /// string equality, so the emails must be identical, including case. On success, the key
        /// embedded in the code and the code's id are stored.
        /// </summary>
        private void submitActivationCode()
        {
            ActivationCode code;
            try { code = new ActivationCode(SubmittedActivationCode.Trim()); }
            catch (BadCodeException e)
            {
                log(new LogRequest($"entered code '{SubmittedActivationCode}' is not a valid ac ({e.Reason}: {e.Message})", addToExceptionLog: true));
                ErrorMessage = ReadDescription(LicenseManagementMessages.InvalidLicenseKeyOrActivationCode);
                return;
            }

            var codeAcceptability = isActivationCodeAcceptable(code);
            if (!codeAcceptability.Item1)
            {
                log(new LogRequest("entered code '" + code.RawCode + "' is not acceptable because '" + codeAcceptability.Item2 + "'", addToExceptionLog:true));
                ErrorMessage = codeAcceptability.Item2 ?? ReadDescription(LicenseManagementMessages.ActivationInvalid);
            }
            else if (code.Email != SubmittedEmail)
            {
                log(new LogRequest("entered code '" + code.RawCode + "' does not match submitted email '" + SubmittedEmail + "'", addToExceptionLog: true));
                ErrorMessage = ReadDescription(LicenseManagementMessages.EmailDoesNotMatch);
            }
            else
            {
                setDisplayProperties(code.LicenseKey, code.Id);
                persistKey(code.LicenseKey.RawKey, code.Id, code.LicenseKey.Name);
                Screen = LicenseManagementScreens.ActivationIsSuccess;
            }
        }

        /// <summary>
        /// ActivationCode was checked and set just before this screen was entered. Only the email
        /// still has to match exactly before the key and id are stored.
        /// </summary>
        private void submitActivatedEmail()
        {
            if (ActivationCode.Email != SubmittedEmail)
            {
                log(new LogRequest("entered code '" + ActivationCode.RawCode + "' does not match submitted email '" + SubmittedEmail + "'", addToExceptionLog: true));
                ErrorMessage = ReadDescription(LicenseManagementMessages.EmailDoesNotMatch);
            }
            else
            {
                setDisplayProperties(ActivationCode.LicenseKey, ActivationCode.Id);
                persistKey(ActivationCode.LicenseKey.RawKey, ActivationCode.Id, ActivationCode.LicenseKey.Name);
                Screen = LicenseManagementScreens.ActivationIsSuccess;
            }
        }

        /// <summary>
        /// Switching to Activating first makes canSubmit return false, so the request cannot be
        /// resubmitted while it is pending. After the server responds and a one-second pause, the
        /// result is mapped: an incomplete request or an unknown code goes to
        /// AutomaticActivationFailed, a returned key goes to success, and error codes 404, 403 and
        /// 400 each go to their own screen.
        /// </summary>
        private async Task attemptAutomaticActivation()
        {
            Screen = LicenseManagementScreens.Activating;
            var result = await webActivator.Activate(LicenseKey.RawKey, SubmittedName, SubmittedEmail);
            await Task.Delay(1000);
            if (!result.RequestCompleted)
            {
                log(new LogRequest("activator could not complete request to server", addToExceptionLog: true));
                Screen = LicenseManagementScreens.AutomaticActivationFailed;
            }
            else if (result.ActivatedKey != null && result.ActivationId != null)
            {
                LicenseKey activatedKey;
                // The key that gets stored is the one the server returned, not the key the user
                // entered, so it is parsed again before it is used.
                try { activatedKey = new LicenseKey(result.ActivatedKey); }
                catch (BadKeyException e)
                {
                    log(new LogRequest($"the key received from the server ({result.ActivatedKey}) is not valid ({e.Reason}: {e.Message})", addToExceptionLog: true));
                    Screen = LicenseManagementScreens.AutomaticActivationFailed;
                    return;
                }
                setDisplayProperties(activatedKey, result.ActivationId);
                persistKey(result.ActivatedKey, result.ActivationId, activatedKey.Name);
                Screen = LicenseManagementScreens.ActivationIsSuccess;
            }
            else if (result.ErrorCode == 404)
            {
                log(new LogRequest($"received error code {result.ErrorCode} from server with message '{result.ErrorMessage}'", addToExceptionLog: false));
                Screen = LicenseManagementScreens.LicenseKeyNotFound;
            }
            else if (result.ErrorCode == 403)
            {
                log(new LogRequest($"received error code {result.ErrorCode} from server with message '{result.ErrorMessage}'", addToExceptionLog: false));
                Screen = LicenseManagementScreens.ActivationDenied;
                ReasonActivationDenied = result.ErrorMessage;
            }
            else if (result.ErrorCode == 400)
            {
                log(new LogRequest($"received error code {result.ErrorCode} from server with message '{result.ErrorMessage}'", addToExceptionLog: false));
                Screen = LicenseManagementScreens.EnterNameAndEmail;
                // Code 400 returns to name and email entry, showing the server's message when
                // present and the NameAndOrEmailInvalid description otherwise.
                ErrorMessage = string.IsNullOrWhiteSpace(result.ErrorMessage) ? ReadDescription(LicenseManagementMessages.NameAndOrEmailInvalid) : result.ErrorMessage;
            }
            else
            {
                log(new LogRequest($"received unplanned error code {result.ErrorCode} from server with message '{result.ErrorMessage}'", addToExceptionLog: true));
                Screen = LicenseManagementScreens.AutomaticActivationFailed;
            }
        }

        /// <summary>
        /// Writes the Base64 form of "key,id" as UTF-8, which is the format getStoredKey decodes.
        /// For example, a key K1 with id "none" is written as Base64 of "K1,none". A failed write
        /// is only logged: the flow continues and DisplayOwner is still updated.
        /// </summary>
        private void persistKey(string key, string id, string displayOwner)
        {
            var concatenatedRawData = key + "," + id;
            var encodedConcatenatedRawData = Convert.ToBase64String(Encoding.UTF8.GetBytes(concatenatedRawData));
            var writeResult = writeLicenseFile(encodedConcatenatedRawData);
            if (!writeResult.WasWriteSuccessful)
            {
                log(new LogRequest("could not write contents '" + encodedConcatenatedRawData + "' to license file", addToExceptionLog: true));
            }
            DisplayOwner = displayOwner;
        }

        private void beginWebActivation()
        {
            // Each query value is URL-encoded with WebUtility.UrlEncode, so spaces become '+' and
            // characters such as '&' and '@' are percent-escaped and cannot break the query
            // string.
            string encodedKey = WebUtility.UrlEncode(LicenseKey.RawKey);
            string encodedName = WebUtility.UrlEncode(SubmittedName);
            string encodedEmail = WebUtility.UrlEncode(SubmittedEmail);
            var url = "https://www.belrovel.com/activation.php?licenseKey=" + encodedKey + "&name=" + encodedName + "&email=" + encodedEmail;
            // The URL is kept on the WebActivation screen so it can be shown or copied if the
            // browser does not open.
            WebActivationUrl = url;
            Screen = LicenseManagementScreens.WebActivation;
            launchBrowser(url);
        }

        /// <summary>
        /// Only two screens have a back step, and on every other screen this does nothing. Going
        /// back from EnterACode clears the typed code and restores PreviousScreen. Through the
        /// Screen setter, that makes EnterACode the new previous screen, which re-enables code
        /// entry on EnterNameAndEmail.
        /// </summary>
        private void goBack()
        {
            switch (Screen)
            {
                case LicenseManagementScreens.WebActivation:
                    Screen = LicenseManagementScreens.AutomaticActivationFailed;
                    break;
                case LicenseManagementScreens.EnterACode:
                    SubmittedActivationCode = "";
                    Screen = PreviousScreen;
                    break;
            }
        }

        private void launchBrowser(string url)
        {
            if (url != null) { openUrl(url); }
        }

        private void copyText(string text)
        {
            if (text != null) { writeClipboard(text); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raised with the property's name by every setter above, and by the Screen setter for
        /// CanNavigateToActivationCodeEntry as well.
        /// </summary>
        private void onPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
