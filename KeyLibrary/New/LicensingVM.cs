/*
 * Drives a licensing dialog as a view model. It reads a Base64-encoded license file, picks the
 * first screen, and then moves between screens as the user submits keys, activation codes, names
 * and emails, or as remote renewal and activation requests finish. Most goTo methods fill the
 * bound properties first and set Screen last. The Screen setter re-signals Submit's CanExecute,
 * whose rule and action both switch on the current screen. Network work runs in async methods that
 * park a CancellationTokenSource in activeCTS, so Cancel on the AutoRenewing or Activating screen
 * can abort it and the awaiting method's catch picks the next screen. Successful activation or
 * trial entry rewrites the license file, sets ActiveLicenseKey, reports to the completion callback
 * and ends on the current-license view.
 */
using System;
using System.Linq;
using System.Text;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Net;
using Serilog;
using System.Windows.Input;
using System.Threading.Tasks;

namespace KeyLibrary.New
{
    /// <summary>
    /// Exposes its state as bindable properties that raise PropertyChanged through SetField, plus
    /// five commands. The private fields below carry keys, codes and contact details from one
    /// screen to the next.
    /// </summary>
    public class LicensingVM : INotifyPropertyChanged
    {
        #region init

        /// <summary>
        /// Stores the collaborators and builds the commands only. No file is read and no screen is
        /// chosen here, so Screen keeps its default value until Init runs.
        /// </summary>
        public LicensingVM(ProductInfo productInfo, ILicensingDependencies dependencies, Serilog.ILogger logger, Action<bool> onWorkflowCompleted)
        {
            this.productInfo = productInfo;
            this.dependencies = dependencies;
            this.logger = logger;
            this.onWorkflowCompleted = onWorkflowCompleted;
            // A parameter that is not a string, including null, reaches the clipboard writer as an
            // empty string.
            CopyTextCommand = Command(
                arg => dependencies.WriteClipboard(arg as string ?? "")
            );
            OpenUrlCommand = Command(
                arg => dependencies.OpenUrl(arg as string ?? "")
            );
            // Submit is the only command with a CanExecute rule. canSubmit and submit both switch
            // on Screen, so one bound button acts differently on each screen.
            SubmitCommand = Command(
                canSubmit,
                param => submit(param)
            );
            // Cancel and GoToEnterACode have no CanExecute handler, so DelegateCommand reports
            // them as always executable. cancel does nothing on screens it has no case for.
            CancelCommand = Command(
                () => cancel()
            );
            // Opens the code-entry screen with clipboard prefill, from whichever screen is
            // current.
            GoToEnterACodeCommand = Command(() => goToEnterACode("License Activation", "Please enter the activation code you received:", null, true));
        }

        private readonly ProductInfo productInfo;
        private readonly ILicensingDependencies dependencies;
        private readonly Serilog.ILogger logger;
        /// <summary>
        /// Invoked by goToEndOfWorkflow with true when oldKey is still null at that point, and
        /// false otherwise.
        /// </summary>
        private readonly Action<bool> onWorkflowCompleted;
        /// <summary>
        /// Backing field of ActiveLicenseKey. It is set only after a license is written, or when
        /// the stored file holds a valid key.
        /// </summary>
        private LicenseKey? activeLicenseKey;
        private LicensingScreens screen;
        /// <summary>
        /// Token source of the single network operation that Cancel can stop. The owning method
        /// disposes it when its using block ends, and HasPendingOperation is true while it is set.
        /// </summary>
        private CancellationTokenSource? activeCTS;

        #region license info


        /// <summary>
        /// Backing fields for the current-license view. buildLicenseExpirationText writes several
        /// of them directly without events, and goToViewCurrentLicense republishes them through
        /// their properties.
        /// </summary>
        private string currentLicenseKey;
        private bool currentLicenseIsTrial;
        private string currentLicenseExpiration;
        private string currentLicenseExpirationText;
        private string currentLicenseRenewUrl;
        private string currentLicenseRenewLinkText;
        private string currentLicenseActivationId;
        private string currentLicenseActivatedUser;
        private bool showSubscriptionLink;

        #endregion

        /// <summary>
        /// Cached result of the renewal lookup. goToViewCurrentLicense and goToAutoRenewing query
        /// the service only when this is null, and goToEnterAKey resets it so the next license view
        /// queries again.
        /// </summary>
        private WasKeyRenewedResult? getSubInfoResult;
        private string? enterAKeyHeader;
        private string? enterAKeyInstructions;
        private string? enterAKeyError;
        private string? keyOrCodeEntry;
        private string? nameEntry;
        private string? emailEntry;
        private string? enterNameAndEmailError;
        private string? webActivationUrl;
        private string? enterACodeHeader;
        private string? enterACodeInstructions;
        private string? enterACodeError;
        private string? codeEntry;
        private string? validateActivatedEmailEntry;
        private string? validateActivatedEmailError;
        private string? pleaseContactBelrovelInstructions;
        /// <summary>
        /// The license known before the current workflow. It is set from a stored key that matches
        /// the product, even an expired one, or from a different key returned by the renewal
        /// lookup. It gates new trials and the flag passed to onWorkflowCompleted.
        /// </summary>
        private LicenseKey? oldKey;
        /// <summary>
        /// These hold the key or code waiting on a screen, so that screen's Submit and Cancel
        /// actions can resume with it.
        /// </summary>
        private LicenseKey? keyToAutoRenew;
        private LicenseKey? keyToActivate;
        private ActivationCode? codeToValidate;
        /// <summary>
        /// Name and email remembered from the license file or the last form. They are reused when
        /// an expired key is auto-renewed or a newly entered key needs activation.
        /// </summary>
        private string? storedName;
        private string? storedEmail;

        public bool IsActiveLicense => ActiveLicenseKey != null;

        /// <summary>
        /// When oldKey is set, its raw text is appended as the id query value. With no oldKey the
        /// result is the bare page address.
        /// </summary>
        public string RenewLicenseUrl => "https://belrovel.com/my_belrovel.php" + (oldKey == null ? "" : "?id=" + oldKey.RawKey);

        public LicenseKey? ActiveLicenseKey
        {
            get => activeLicenseKey;
            // Raises change events for both ActiveLicenseKey and the derived IsActiveLicense,
            // because bindings to IsActiveLicense have no setter of their own to notify them.
            private set
            {
                SetField(ref activeLicenseKey, value);
                SignalDerivedPropertyChanged(nameof(IsActiveLicense));
            }
        }

        public bool HasPendingOperation => activeCTS != null;

        public LicensingScreens Screen
        {
            get => screen;
            private set
            {
                SetField(ref screen, value);
                // After each screen change, the commands are re-signalled because canSubmit
                // switches on Screen.
                updateCanExecuteCommands();
            }
        }

        public string CurrentLicenseKey
        {
            get => currentLicenseKey;
            private set => SetField(ref currentLicenseKey, value);
        }

        public bool CurrentLicenseIsTrial
        {
            get => currentLicenseIsTrial;
            private set => SetField(ref currentLicenseIsTrial, value);
        }

        public bool ShowSubscriptionLink
        {
            get => showSubscriptionLink;
            // Unlike the other license properties, this one has a public setter.
            // goToViewCurrentLicense assigns it from the showSubscriptionLink field each time the
            // view is built.
            set => SetField(ref showSubscriptionLink, value);
        }

        public string CurrentLicenseExpiration
        {
            get => currentLicenseExpiration;
            private set => SetField(ref currentLicenseExpiration, value);
        }

        public string CurrentLicenseExpirationText
        {
            get => currentLicenseExpirationText;
            private set => SetField(ref currentLicenseExpirationText, value);
        }

        public string CurrentLicenseRenewUrl
        {
            get => currentLicenseRenewUrl;
            private set => SetField(ref currentLicenseRenewUrl, value);
        }

        public string CurrentLicenseRenewLinkText
        {
            get => currentLicenseRenewLinkText;
            private set => SetField(ref currentLicenseRenewLinkText, value);
        }

        public string CurrentLicenseActivationId
        {
            get => currentLicenseActivationId;
            private set => SetField(ref currentLicenseActivationId, value);
        }

        public string CurrentLicenseActivatedUser
        {
            get => currentLicenseActivatedUser;
            private set => SetField(ref currentLicenseActivatedUser, value);
        }

        public string? EnterAKeyHeader
        {
            get => enterAKeyHeader;
            private set => SetField(ref enterAKeyHeader, value);
        }

        public string? EnterAKeyInstructions
        {
            get => enterAKeyInstructions;
            private set => SetField(ref enterAKeyInstructions, value);
        }

        public string? EnterAKeyError
        {
            get => enterAKeyError;
            private set => SetField(ref enterAKeyError, value);
        }

        public string? KeyOrCodeEntry
        {
            get => keyOrCodeEntry;
            // Re-signals the commands on every change, because canSubmit on the EnterAKey screen
            // depends on this text being non-empty. The other entry setters below do the same for
            // their screens.
            set
            {
                SetField(ref keyOrCodeEntry, value);
                updateCanExecuteCommands();
            }
        }

        public string? NameEntry
        {
            get => nameEntry;
            set
            {
                SetField(ref nameEntry, value);
                updateCanExecuteCommands();
            }
        }

        public string? EmailEntry
        {
            get => emailEntry;
            set
            {
                SetField(ref emailEntry, value);
                updateCanExecuteCommands();
            }
        }

        public string? EnterNameAndEmailError
        {
            get => enterNameAndEmailError;
            private set => SetField(ref enterNameAndEmailError, value);
        }

        public string? WebActivationUrl
        {
            get => webActivationUrl;
            private set => SetField(ref webActivationUrl, value);
        }

        public string? EnterACodeHeader
        {
            get => enterACodeHeader;
            private set => SetField(ref enterACodeHeader, value);
        }

        public string? EnterACodeInstructions
        {
            get => enterACodeInstructions;
            private set => SetField(ref enterACodeInstructions, value);
        }

        public string? EnterACodeError
        {
            get => enterACodeError;
            private set => SetField(ref enterACodeError, value);
        }

        public string? CodeEntry
        {
            get => codeEntry;
            set
            {
                SetField(ref codeEntry, value);
                updateCanExecuteCommands();
            }
        }

        public string? ValidateActivatedEmailEntry
        {
            get => validateActivatedEmailEntry;
            set
            {
                SetField(ref validateActivatedEmailEntry, value);
                updateCanExecuteCommands();
            }
        }

        public string? ValidateActivatedEmailError
        {
            get => validateActivatedEmailError;
            private set => SetField(ref validateActivatedEmailError, value);
        }

        public string? PleaseContactBelrovelInstructions
        {
            get => pleaseContactBelrovelInstructions;
            private set => SetField(ref pleaseContactBelrovelInstructions, value);
        }

        public DelegateCommand CopyTextCommand { get; }

        public DelegateCommand OpenUrlCommand { get; }

        public DelegateCommand SubmitCommand { get; }

        public DelegateCommand CancelCommand { get; }

        public DelegateCommand GoToEnterACodeCommand { get; }

        #endregion

        #region functions

        /// <summary>
        /// Public entry that picks the first screen from the license file. It must run before
        /// anything is shown, as the constructor sets no screen.
        /// </summary>
        public void Init()
        {
            init();
        }

        /// <summary>
        /// Cancels the current token and forgets it. When the awaited request then throws
        /// OperationCanceledException, the awaiting method's catch chooses the next screen.
        /// </summary>
        public void CancelPendingOperations()
        {
            if (activeCTS != null)
            {
                activeCTS.Cancel();
                activeCTS = null;
            }
        }

        /// <summary>
        /// Loads the stored license and routes to one screen. A missing, unreadable, malformed or
        /// wrong-product file leads to key entry. An expired key gets trial, subscription or plain
        /// expiry handling. A paid key with no stored activation id goes to activation. Any other
        /// key goes to the current-license view.
        /// </summary>
        private void init()
        {
            var defaultHeader = "Welcome to " + productInfo.ProductDisplayName + "!";
            const string defaultInstructions = "Please enter your license key (or activation code):";
            // A null FileContents with no ReadError means there is no file; a ReadError means the
            // read failed. Both cases fall back to key entry with clipboard prefill.
            var result = dependencies.ReadLicenseFile();
            if (result.FileContents == null)
            {
                if (result.ReadError == null)
                    logger.Verbose("key file does not exist");
                else
                    logger.Error(result.ReadError, "error reading the key file");
                goToEnterAKey(defaultHeader, defaultInstructions, null, true);
                return;
            }
            string decoded;
            try
            {
                // The file holds Base64 of UTF-8 text, the inverse of what overwriteLicenseFile
                // writes. Invalid Base64 throws FormatException, which is caught below.
                decoded = Encoding.UTF8.GetString(Convert.FromBase64String(result.FileContents));
            }
            catch (Exception e)
            {
                logger.Error(e, "key file could not be base64 decoded");
                goToEnterAKey(defaultHeader, defaultInstructions, null, true);
                return;
            }
            // Fields are key, activation id, name and email, in that order. Shorter records
            // written by overwriteLicenseFile hold only the key, or the key and the id.
            var fields = decoded.Split(',');
            if (fields.Length == 0)
            {
                logger.Error("key file has no lines");
                goToEnterAKey(defaultHeader, defaultInstructions, null, true);
                return;
            }
            LicenseKey key;
            try
            {
                // Any parse failure of the first field leads to key entry, whether or not it is
                // typed. Only BadKeyException supplies a Reason for the log.
                key = new LicenseKey(fields[0]);
            }
            catch (BadKeyException e)
            {
                logger.Error(e, "first line of key file is not a license key because {badKeyReason}", e.Reason);
                goToEnterAKey(defaultHeader, defaultInstructions, null, true);
                return;
            }
            catch (Exception e)
            {
                logger.Error(e, "first line of key file is not a license key");
                goToEnterAKey(defaultHeader, defaultInstructions, null, true);
                return;
            }
            if (!key.Products.Contains(productInfo.Product))
            {
                logger.Error("the stored license key is for the wrong product");
                goToEnterAKey(defaultHeader, defaultInstructions, null, true);
                return;
            }
            // oldKey is set once the key parses and matches the product, even if it has expired.
            // That way a later trial key is checked against CanOverwriteKey.
            oldKey = key;
            var now = dependencies.NowUtc;
            // Missing trailing fields become null. For example, "K,7" gives activationId "7" with
            // null name and email, and "K" leaves all three null. These locals shadow the
            // storedName and storedEmail fields, which are filled only when a later goTo method
            // stores them.
            var storedName = fields.Length >= 3 ? fields[2] : null;
            var storedEmail = fields.Length >= 4 ? fields[3] : null;
            var activationId = fields.Length >= 2 ? fields[1] : null;
            // A null Expiration means the key never expires, so this branch is skipped. An expired
            // key branches three ways: a trial goes to key entry, a subscription goes to
            // auto-renewal, and any other key goes to key entry.
            if (key.Expiration != null && key.Expiration < now)
            {
                logger.Debug($"license key expired on {key.Expiration}");
                if (key.IsTrial)
                {
                    // expired trial
                    goToEnterAKey($"Please Purchase {productInfo.ProductDisplayName}.", $"We're sorry, your trial expired on {key.Expiration!.Value.ToShortDateString()}. Please enter your new license key (or activation code):", null, true);
                }
                else if (key.IsSubscription)
                {
                    // expired subscription
                    goToAutoRenewing(key, storedName, storedEmail);
                }
                else
                {
                    goToEnterAKey($"Please Purchase {productInfo.ProductDisplayName}.", "We're sorry, your license has expired. Please enter your new license key (or activation code):", null, true);
                }
                return;
            }

            // Only a paid key with NumUsers above zero needs an activation id. A trial key, or a
            // key with NumUsers of zero or less, is shown as active even without one.
            if (string.IsNullOrWhiteSpace(activationId) && !key.IsTrial && key.NumUsers > 0)
            {
                logger.Debug("stored key is not a trial and also not activated");
                // never activated
                goToActivating(key, storedName, storedEmail);
            }
            else
            {
                // ActiveLicenseKey is set before the view is built, because goToViewCurrentLicense
                // may first await the renewal lookup.
                ActiveLicenseKey = key;
                goToViewCurrentLicense(
                    key.RawKey,
                    key.IsTrial,
                    key.Expiration?.ToString(),
                    currentLicenseRenewUrl ?? "",
                    activationId,
                    storedEmail
                );
            }
        }

        /// <summary>
        /// Shows the AutoRenewing screen while the renewal lookup runs, so Cancel there can abort
        /// it. On cancellation, getSubInfoResult keeps its previous value, which is null when this
        /// is called from goToViewCurrentLicense.
        /// </summary>
        private async Task goToGetSubscriptionInfo(string key)
        {
            logger.Verbose("attempting to get subscription info");
            Screen = LicensingScreens.AutoRenewing;
            using (var cts = new CancellationTokenSource())
            {
                activeCTS = cts;
                try
                {
                    await wasKeyRenewed(cts.Token, key);
                }
                catch (OperationCanceledException)
                {
                    logger.Verbose("the auto-renew process was canceled");
                }
                // Clears activeCTS only if no newer operation has replaced it in the meantime; the
                // using block then disposes this token source.
                if (cts == activeCTS)
                {
                    activeCTS = null;
                }
            }
        }

        private async Task wasKeyRenewed(CancellationToken token, string key)
        {
            // The response is stored even when RequestError is set, so callers judge it by
            // ReturnCode and its fields rather than by null.
            getSubInfoResult = await dependencies.PostToWasKeyRenewed(key, token);
            if (getSubInfoResult.RequestError != null)
            {
                logger.Error(getSubInfoResult.RequestError, "request to wasKeyRenewed failed");
            }
        }

        /// <summary>
        /// Prepares the view's text. The key, trial flag and link go through their properties. The
        /// remaining values go straight to backing fields with no change event, and
        /// goToViewCurrentLicense publishes them through the properties afterwards.
        /// </summary>
        private void buildLicenseExpirationText(string key, bool isTrial, string? expiration, string activationId, string activatedUser, bool autoRenew, string link)
        {
            CurrentLicenseKey = key;
            CurrentLicenseIsTrial = isTrial;
            // The renew URL written here is overwritten by the renewUrl assignment at the end of
            // goToViewCurrentLicense.
            CurrentLicenseRenewUrl = link ?? "";
            currentLicenseExpiration = expiration ?? "N/A";

            // The auto-renew flag picks both the verb and the link caption, for example
            // "auto-renews" with "manage subscription".
            if (autoRenew)
            {
                currentLicenseExpirationText = "auto-renews";
                currentLicenseRenewLinkText = "manage subscription";
            }
            else
            {
                currentLicenseExpirationText = "expires";
                currentLicenseRenewLinkText = "renew subscription";
            }

            // An expiration that parses is shortened to the current culture's short date form, and
            // an unparsable one is kept as is. A null one adds nothing, leaving text such as
            // "expires on ".
            if (DateTime.TryParse(expiration, out DateTime dateExpiration))
            {
                expiration = dateExpiration.ToShortDateString();
            }

            currentLicenseExpirationText += " on " + expiration;
            currentLicenseActivationId = activationId ?? "N/A";
            currentLicenseActivatedUser = activatedUser ?? "N/A";
        }

        /// <summary>
        /// Async void, so callers continue before it finishes whenever a lookup is needed. It
        /// fetches renewal info if none is cached, decides whether a subscription link is shown,
        /// may switch to a newer key reported by the service, and publishes every view property
        /// before switching Screen to ViewCurrentLicense.
        /// </summary>
        private async void goToViewCurrentLicense(string licenseKey, bool isTrial, string? expiration, string? renewUrl, string activationId, string activatedUser)
        {
            if (getSubInfoResult == null)
            {
                await goToGetSubscriptionInfo(licenseKey);
            }

            // No result, or ReturnCode 500, hides the link; otherwise only non-trial keys show it.
            // For example, a trial key with a result other than 500 gets no link but still gets
            // text built from the service's auto-renew flag.
            if (getSubInfoResult == null || getSubInfoResult.ReturnCode == 500)
            {
                showSubscriptionLink = false;
            }
            else
            {
                showSubscriptionLink = !isTrial;
            }

            if (getSubInfoResult != null)
            {
                var link = "";

                if (showSubscriptionLink)
                {
                    // Only the exact string "yes" counts as auto-renewing.
                    var isAutoRenew = getSubInfoResult.AutoRenew == "yes";
                    var key = getSubInfoResult.NewLicenseKey;

                    // When the service reports a different key, that key replaces the shown key,
                    // its trial flag and its expiration, and becomes oldKey. It is not written to
                    // the license file here.
                    if (licenseKey != key)
                    {
                        LicenseKey? newKey = null;
                        try
                        {
                            newKey = new LicenseKey(key);
                        }
                        catch (Exception e)
                        {
                            logger.Error(e, "new key from belrovel.com is not a license key because {badKeyReason}", e.ToString());
                        }
                        if (newKey != null && !newKey.Products.Contains(productInfo.Product))
                        {
                            logger.Error("the stored license key is for the wrong product");
                        }
                        oldKey = newKey;
                        licenseKey = key;
                        isTrial = newKey!.IsTrial;
                        expiration = newKey!.Expiration.ToString();
                    }

                    // Auto-renewing subscriptions link to the result's StripeUrl, and all others
                    // link to its other URL.
                    renewUrl = isAutoRenew ? getSubInfoResult.StripeUrl : getSubInfoResult.MyBelrovelUrl;

                    buildLicenseExpirationText(licenseKey, isTrial, expiration, activationId, activatedUser, isAutoRenew, link);
                }
                else
                {
                    // A 500 result, which hid the link above, yields the connect-failure text and
                    // leaves the link caption unchanged.
                    if (getSubInfoResult.ReturnCode == 500)
                    {
                        currentLicenseExpirationText = "Could not connect to belrovel.com for subscription information.";
                    }
                    else
                    {
                        var isAutoRenew = getSubInfoResult.AutoRenew == "yes";

                        buildLicenseExpirationText(licenseKey, isTrial, expiration, activationId, activatedUser, isAutoRenew, link);
                    }
                }
            }
            else
            {
                // Reached when the lookup was cancelled, so no result was stored.
                currentLicenseExpirationText = "Could not connect to belrovel.com for subscription information.";
            }

            // Publishing every field through its property here raises the change events that
            // buildLicenseExpirationText skipped. Screen is set last, so the view appears with its
            // data already filled in.
            CurrentLicenseKey = licenseKey;
            CurrentLicenseIsTrial = isTrial;
            CurrentLicenseExpiration = expiration ?? "N/A";
            CurrentLicenseExpirationText = currentLicenseExpirationText;
            CurrentLicenseRenewUrl = renewUrl;
            CurrentLicenseRenewLinkText = currentLicenseRenewLinkText;
            CurrentLicenseActivationId = activationId ?? "N/A";
            CurrentLicenseActivatedUser = activatedUser ?? "N/A";
            ShowSubscriptionLink = showSubscriptionLink;
            Screen = LicensingScreens.ViewCurrentLicense;
        }

        /// <summary>
        /// Fills the key-entry screen. With pullFromClipboard, the trimmed clipboard text is tried
        /// first as an activation code and then as a license key. It is copied into KeyOrCodeEntry
        /// only if it parses and is not expired, and a key must also match the product. Unusable
        /// text is ignored without a message.
        /// </summary>
        private void goToEnterAKey(string header, string instructions, string? error, bool pullFromClipboard)
        {
            EnterAKeyHeader = header;
            EnterAKeyInstructions = instructions;
            EnterAKeyError = error;
            if (pullFromClipboard)
            {
                var clipboard = dependencies.ReadClipboard()?.Trim();
                if (clipboard != null)
                {
                    var now = dependencies.NowUtc;

                    try
                    {
                        var code = new ActivationCode(clipboard);
                        if (code.LicenseKey.Expiration is DateTime e && e < now)
                        {
                            // Throwing hands the text to the catch, which retries it as a plain
                            // license key.
                            throw new Exception("activation code on clipboard is expired");
                        }
                        KeyOrCodeEntry = code.RawCode;
                    }
                    catch
                    {
                        try
                        {
                            var key = new LicenseKey(clipboard);
                            if (key.Products.Contains(productInfo.Product) && (key.Expiration == null || key.Expiration >= now))
                            {
                                KeyOrCodeEntry = key.RawKey;
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
            // Clearing the cached lookup makes the next goToViewCurrentLicense query the service
            // again.
            getSubInfoResult = null;
            Screen = LicensingScreens.EnterAKey;
        }

        /// <summary>
        /// Asks the service whether an expired key was renewed, then validates the new key and
        /// activates it with the remembered name and email. The key and contact details are kept in
        /// fields so that Submit on the AutoRenewalFailed screen can retry, and Cancel there can
        /// quote the expiry date.
        /// </summary>
        private async void goToAutoRenewing(LicenseKey expiredKey, string? storedName, string? storedEmail)
        {
            keyToAutoRenew = expiredKey;
            this.storedName = storedName;
            this.storedEmail = storedEmail;
            logger.Verbose("attempting to auto-renew license which expired on {expiration}", expiredKey.Expiration);
            Screen = LicensingScreens.AutoRenewing;
            using (var cts = new CancellationTokenSource())
            {
                activeCTS = cts;
                try
                {
                    // A lookup already cached, for example by goToViewCurrentLicense, is reused
                    // instead of being posted again.
                    if (getSubInfoResult == null)
                    {
                        getSubInfoResult = await dependencies.PostToWasKeyRenewed(expiredKey.RawKey, cts.Token);
                    }

                    // A transport failure sends subscriptions to AutoRenewalFailed, where Submit
                    // retries. Other keys go to key entry.
                    if (getSubInfoResult == null || getSubInfoResult.RequestError != null)
                    {
                        logger.Error(getSubInfoResult!.RequestError, "request to wasKeyRenewed failed");
                        if (expiredKey.IsSubscription)
                        {
                            goToAutoRenewalFailed();
                        }
                        else
                        {
                            goToEnterAKey("Please Renew " + productInfo.ProductDisplayName, $"We're sorry, your license expired on {expiredKey.Expiration!.Value.ToShortDateString()}, and could not be auto-renewed. Please enter your new license key (or activation code):", null, true);
                        }
                    }
                    else
                    {
                        // An empty NewLicenseKey means no renewal was found; the same split
                        // between subscriptions and other keys applies.
                        if (string.IsNullOrEmpty(getSubInfoResult.NewLicenseKey))
                        {
                            logger.Debug("request to wasKeyRenewed returned error code {returnCode}", getSubInfoResult.ReturnCode);
                            if (expiredKey.IsSubscription)
                            {
                                goToAutoRenewalFailed();
                            }
                            else
                            {
                                goToEnterAKey("Please Renew " + productInfo.ProductDisplayName, $"We're sorry, your license expired on {expiredKey.Expiration!.Value.ToShortDateString()}. Please enter your new license key (or activation code):", null, true);
                            }
                        }
                        else
                        {
                            LicenseKey key;
                            try
                            {
                                key = new LicenseKey(getSubInfoResult.NewLicenseKey);
                            }
                            catch (BadKeyException e)
                            {
                                logger.Error(e, "key returned from wasKeyRenewed is not valid because {badKeyReason}", e.Reason);
                                goToPleaseContactBelrovel("There was an unexpected error when attempting to auto-renew your license.");
                                return;
                            }
                            catch (Exception e)
                            {
                                logger.Error(e, "key returned from wasKeyRenewed is not valid");
                                goToPleaseContactBelrovel("There was an unexpected error when attempting to auto-renew your license.");
                                return;
                            }

                            // The renewed key must match this product and must not already be
                            // expired. Either failure leads to the contact screen.
                            if (!key.Products.Contains(productInfo.Product))
                            {
                                logger.Error("key returned from wasKeyRenewed is not for this product");
                                goToPleaseContactBelrovel("There was an unexpected error when attempting to auto-renew your license.");
                            }
                            else if (key.Expiration != null && key.Expiration < dependencies.NowUtc)
                            {
                                logger.Error("key returned from wasKeyRenewed is already expired");
                                goToPleaseContactBelrovel("There was an unexpected error when attempting to auto-renew your license.");
                            }
                            else if (storedName == null || storedEmail == null)
                            {
                                // Without both a name and an email, no automatic activation is
                                // tried. The user fills in the form, and activation continues
                                // through goToActivating.
                                goToEnterNameAndEmail(key, storedName, storedEmail, null);
                                logger.Verbose("auto-renew successful, but manual activation required as either name or email is not currently stored");
                            }
                            else
                            {
                                var activationResult = await dependencies.PostToActivationKeys(storedName, storedEmail, key.RawKey, cts.Token);
                                // Success is judged by a non-blank ActivationId. When it is blank,
                                // the failure is classified first by RequestError and then by
                                // ReturnCode.
                                if (string.IsNullOrWhiteSpace(activationResult.ActivationId))
                                {
                                    // A transport failure offers the web activation page,
                                    // prefilled with the key, name and email.
                                    if (activationResult.RequestError != null)
                                    {
                                        logger.Error(activationResult.RequestError, "request to activationKeys failed");
                                        goToAutomaticActivationFailed(key, storedName, storedEmail);
                                    }
                                    else if (activationResult.ReturnCode == 400) // bad input
                                    {
                                        // A 400 response returns to the form with the service's
                                        // message appended, so the user can correct the name or
                                        // email.
                                        logger.Error("activationKeys service claims that there is an error in submitted name or email: {errorMsg}", activationResult.APIErrorMessage);
                                        goToEnterNameAndEmail(key, storedName, storedEmail, "The license could not be activated due to a problem with the entered name or email: " + activationResult.APIErrorMessage);
                                    }
                                    else if (activationResult.ReturnCode == 200) // 200, but also empty/missing id
                                    {
                                        logger.Error("activation of auto-renewed license returned 200 (success), but the activation id is missing (or empty) in the response");
                                        goToPleaseContactBelrovel("There was an unexpected problem when attempting to activate your auto-renewed license.");
                                    }
                                    else if (activationResult.ReturnCode == 403) // killed
                                    {
                                        logger.Error("activation of auto-renewed license denied due to killswitch");
                                        goToPleaseContactBelrovel("There was an unexpected problem when attempting to activate your auto-renewed license.");
                                    }
                                    else if (activationResult.ReturnCode == 404)
                                    {
                                        logger.Error("activation failed because the license key is not in the remote system, even though auto-renewal just occurred");
                                        goToPleaseContactBelrovel("There was an unexpected problem when attempting to activate your auto-renewed license.");
                                    }
                                    else // unknown
                                    {
                                        logger.Error("after successful auto-renewal, activation failed with unknown return code {returnCode}", activationResult.ReturnCode);
                                        goToPleaseContactBelrovel("There was an unexpected problem when attempting to activate your auto-renewed license.");
                                    }
                                }
                                else // activation succeeded
                                {
                                    // Writes the four-field record, sets the active key and ends
                                    // the workflow, which then shows the license view.
                                    overwriteLicenseFile(key, activationResult.ActivationId, storedName, storedEmail);
                                    logger.Verbose("automatic activation succeeded after auto-renewal");
                                    ActiveLicenseKey = key;
                                    goToEndOfWorkflow(key, activationResult.ActivationId, storedEmail);
                                }
                            }
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation from the AutoRenewing screen lands here. The user can then
                    // enter a key, or restart the application to try auto-renewal again.
                    logger.Verbose("the auto-renew process was canceled");
                    goToEnterAKey("Please Renew " + productInfo.ProductDisplayName, $"We're sorry, your subscription expired on {expiredKey.Expiration!.Value.ToShortDateString()}. Please re-attempt auto-renewal by restarting the application, or enter your new license key (or activation code):", null, true);
                }
                if (cts == activeCTS)
                {
                    activeCTS = null;
                }
            }
        }

        /// <summary>
        /// On this screen, Submit retries goToAutoRenewing and Cancel goes to key entry.
        /// </summary>
        private void goToAutoRenewalFailed()
        {
            Screen = LicensingScreens.AutoRenewalFailed;
        }

        /// <summary>
        /// Remembers the key to activate and the contact details, and prefills the form. Setting
        /// NameEntry and EmailEntry also re-signals Submit, which needs both to be non-empty.
        /// </summary>
        private void goToEnterNameAndEmail(LicenseKey unactivatedKey, string storedName, string storedEmail, string error)
        {
            keyToActivate = unactivatedKey;
            this.storedName = storedName;
            this.storedEmail = storedEmail;
            NameEntry = storedName;
            EmailEntry = storedEmail;
            EnterNameAndEmailError = error;
            Screen = LicensingScreens.EnterNameAndEmail;
        }

        /// <summary>
        /// Validates the name and email locally, then posts the activation with a cancellable token
        /// while the Activating screen is shown. Each local failure returns to the form with a
        /// message, without contacting the service.
        /// </summary>
        private async void goToActivating(LicenseKey unactivatedKey, string name, string email)
        {
            if (string.IsNullOrEmpty(name))
            {
                goToEnterNameAndEmail(unactivatedKey, name, email, "Please enter your name.");
                return;
            }

            if (string.IsNullOrEmpty(email))
            {
                goToEnterNameAndEmail(unactivatedKey, name, email, "Please enter your email.");
                return;
            }

            // Only the presence of '@' is checked, so "a@" passes. Any further checking is left to
            // the service, which answers 400 for bad input.
            if (!email.Contains('@'))
            {
                goToEnterNameAndEmail(unactivatedKey, name, email, "Please enter a valid email address.");
                return;
            }

            keyToActivate = unactivatedKey;
            NameEntry = name;
            EmailEntry = email;
            logger.Verbose("attempting to activate license");
            Screen = LicensingScreens.Activating;
            using (var cts = new CancellationTokenSource())
            {
                activeCTS = cts;
                try
                {
                    var activationResult = await dependencies.PostToActivationKeys(name, email, unactivatedKey.RawKey, cts.Token);
                    if (string.IsNullOrWhiteSpace(activationResult.ActivationId))
                    {
                        if (activationResult.RequestError != null)
                        {
                            logger.Error(activationResult.RequestError, "request to activationKeys failed");
                            goToAutomaticActivationFailed(unactivatedKey, name, email);
                        }
                        else if (activationResult.ReturnCode == 400) // bad input
                        {
                            logger.Error("activationKeys service claims that there is an error in submitted name or email: {errorMsg}", activationResult.APIErrorMessage);
                            goToEnterNameAndEmail(unactivatedKey, storedName, storedEmail, "The license could not be activated due to a problem with the entered name or email: " + activationResult.APIErrorMessage);
                        }
                        else if (activationResult.ReturnCode == 200) // 200, but also empty/missing id
                        {
                            logger.Error("activation of license returned 200 (success), but the activation id is missing (or empty) in the response");
                            goToPleaseContactBelrovel("There was an unexpected problem when attempting to activate your license.");
                        }
                        else if (activationResult.ReturnCode == 403) // killed
                        {
                            logger.Error("activation of license denied due to killswitch");
                            goToPleaseContactBelrovel("There was an unexpected problem when attempting to activate your license.");
                        }
                        else if (activationResult.ReturnCode == 404)
                        {
                            logger.Error("activation failed because the license key is not in the remote system");
                            // A 404 means the service does not know the key, so the user is sent
                            // to enter a different one, without clipboard prefill.
                            goToEnterAKey("There was a problem activating...", "We couldn't find the license key you entered in our system. Please enter a new key (or contact Belrovel if you need assistance):", null, false);
                        }
                        else // unknown
                        {
                            logger.Error("activation failed with unknown return code {returnCode}", activationResult.ReturnCode);
                            goToPleaseContactBelrovel("There was an unexpected problem when attempting to activate your license.");
                        }
                    }
                    else // activation succeeded
                    {
                        // The activated key is saved with its id, name and email, so init later
                        // finds the activation id and shows the key as active.
                        overwriteLicenseFile(unactivatedKey, activationResult.ActivationId, name, email);
                        logger.Verbose("automatic activation succeeded");
                        ActiveLicenseKey = unactivatedKey;
                        goToEndOfWorkflow(unactivatedKey, activationResult.ActivationId, email);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancel on the Activating screen returns to the form with the values the user
                    // typed.
                    logger.Verbose("the activation process was canceled");
                    goToEnterNameAndEmail(unactivatedKey, name, email, null);
                }
                activeCTS = null;
            }
        }

        /// <summary>
        /// Builds the manual web-activation link with each value URL-encoded, so spaces and
        /// reserved characters do not break the query. For example, a name of "Ann Lee" becomes
        /// "Ann+Lee" and the '@' in an email becomes "%40". On this screen Submit retries
        /// activation and Cancel returns to the form.
        /// </summary>
        private void goToAutomaticActivationFailed(LicenseKey keyToActivate, string name, string email)
        {
            var key = WebUtility.UrlEncode(keyToActivate.RawKey);
            var n = WebUtility.UrlEncode(name);
            var e = WebUtility.UrlEncode(email);
            WebActivationUrl = $"https://www.belrovel.com/activation.php?licenseKey={key}&name={n}&email={e}";
            Screen = LicensingScreens.AutomaticActivationFailed;
        }

        /// <summary>
        /// Works like goToEnterAKey but accepts only activation codes from the clipboard, and only
        /// when the embedded key is unexpired or never expires. The cached lookup is left
        /// untouched.
        /// </summary>
        private void goToEnterACode(string header, string instructions, string? error, bool pullFromClipboard)
        {
            EnterACodeHeader = header;
            EnterACodeInstructions = instructions;
            EnterACodeError = error;
            if (pullFromClipboard)
            {
                var clipboard = dependencies.ReadClipboard()?.Trim();
                if (clipboard != null)
                {
                    var now = dependencies.NowUtc;

                    try
                    {
                        var code = new ActivationCode(clipboard);
                        if (code.LicenseKey.Expiration == null || code.LicenseKey.Expiration >= now)
                        {
                            CodeEntry = code.RawCode;
                        }
                    }
                    catch
                    {
                    }
                }
            }
            Screen = LicensingScreens.EnterACode;
        }

        /// <summary>
        /// The code waits in codeToValidate until the user types the email embedded in it;
        /// validateEmail then completes the activation.
        /// </summary>
        private void goToValidateActivatedEmail(ActivationCode code, string? error)
        {
            codeToValidate = code;
            ValidateActivatedEmailError = error;
            Screen = LicensingScreens.ValidateActivatedEmail;
        }

        private void goToPleaseContactBelrovel(string instructions)
        {
            PleaseContactBelrovelInstructions = instructions;
            Screen = LicensingScreens.PleaseContactBelrovel;
        }

        /// <summary>
        /// Reports completion first, passing true only when oldKey was never set, and then shows
        /// the license view. The renew URL built from the key may be replaced if the lookup yields
        /// a subscription link. A lookup that is still cached, such as the one from
        /// goToAutoRenewing, is reused.
        /// </summary>
        private void goToEndOfWorkflow(LicenseKey key, string activationId, string email)
        {
            onWorkflowCompleted(oldKey == null);
            var url = "https://belrovel.com/my_belrovel.php?id=" + key.RawKey;
            goToViewCurrentLicense(key.RawKey, key.IsTrial, key.Expiration?.ToString(), url, activationId, email);
        }

        #endregion

        #region button actions

        /// <summary>
        /// Input screens require their text to be non-empty, and informational screens always allow
        /// Submit. AutoRenewing, Activating and any other unlisted screen return false, so Submit
        /// is disabled while a request runs.
        /// </summary>
        private bool canSubmit(object param)
        {
            switch (Screen)
            {
                case LicensingScreens.ViewCurrentLicense:
                    return true;

                case LicensingScreens.EnterAKey:
                    return !string.IsNullOrEmpty(KeyOrCodeEntry);

                case LicensingScreens.AutoRenewalFailed:
                    return true;

                case LicensingScreens.EnterNameAndEmail:
                    return !string.IsNullOrEmpty(NameEntry) && !string.IsNullOrEmpty(EmailEntry);

                case LicensingScreens.AutomaticActivationFailed:
                    return true;

                case LicensingScreens.EnterACode:
                    return !string.IsNullOrEmpty(CodeEntry);

                case LicensingScreens.ValidateActivatedEmail:
                    return !string.IsNullOrEmpty(ValidateActivatedEmailEntry);

                case LicensingScreens.PleaseContactBelrovel:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Dispatches by screen. On the two failure screens, the stored key and entries are
        /// required, and an Exception is thrown if any of them is null.
        /// </summary>
        private void submit(object param)
        {
            switch (Screen)
            {
                case LicensingScreens.ViewCurrentLicense:
                    goToEnterAKey("Welcome back to " + productInfo.ProductDisplayName + "!", "Please enter your new license key (or activation code):", null, true);
                    break;

                case LicensingScreens.EnterAKey:
                    submitKeyOrCode();
                    break;

                case LicensingScreens.AutoRenewalFailed:
                    goToAutoRenewing(keyToAutoRenew ?? throw new Exception("keyToAutoRenew null"), storedName, storedEmail);
                    break;

                case LicensingScreens.EnterNameAndEmail:
                    // goToActivating repeats the name, email and '@' checks, so empty values
                    // return to this form with a message.
                    goToActivating(keyToActivate ?? throw new Exception("keyToActivate null"), NameEntry, EmailEntry);
                    break;

                case LicensingScreens.AutomaticActivationFailed:
                    goToActivating(keyToActivate ?? throw new Exception("keyToActivate null"), NameEntry ?? throw new Exception("NameEntry null"), EmailEntry ?? throw new Exception("EmailEntry null"));
                    break;

                case LicensingScreens.EnterACode:
                    submitCode();
                    break;

                case LicensingScreens.ValidateActivatedEmail:
                    validateEmail();
                    break;

                case LicensingScreens.PleaseContactBelrovel:
                    goToEnterAKey("Welcome back to " + productInfo.ProductDisplayName + "!", "Please enter your new license key (or activation code):", null, true);
                    break;
            }
        }

        /// <summary>
        /// On the two busy screens it only cancels the token, and the awaiting method's catch block
        /// chooses the next screen.
        /// </summary>
        private void cancel()
        {
            switch (Screen)
            {
                case LicensingScreens.AutoRenewing:
                    // During goToGetSubscriptionInfo, cancelling here makes goToViewCurrentLicense
                    // continue with no result and show the connect-failure text.
                    CancelPendingOperations();
                    break;

                case LicensingScreens.AutoRenewalFailed:
                    goToEnterAKey("Please Renew " + productInfo.ProductDisplayName + ".", "We're sorry, your subscription expired on " + (keyToAutoRenew ?? throw new Exception("keyToAutoRenew null")).Expiration!.Value.ToShortDateString() + ", and could not be auto-renewed. Please enter your new license key (or activation code):", null, true);
                    break;

                case LicensingScreens.Activating:
                    CancelPendingOperations();
                    break;

                case LicensingScreens.AutomaticActivationFailed:
                    goToEnterNameAndEmail(keyToActivate ?? throw new Exception("keyToActivate null"), NameEntry ?? throw new Exception("NameEntry null"), EmailEntry ?? throw new Exception("EmailEntry null"), null);
                    break;
            }
        }

        /// <summary>
        /// Tries the trimmed entry as an activation code first; any exception from that attempt is
        /// swallowed, and the entry is then tried as a license key. A valid code goes to email
        /// validation. A key is checked for activation state, product, trial and expiry, and then
        /// written, auto-renewed, or sent on to ask for a name and email.
        /// </summary>
        private void submitKeyOrCode()
        {
            if (string.IsNullOrEmpty(KeyOrCodeEntry))
            {
                EnterAKeyError = "Please enter a license key or activation code.";
                return;
            }

            var now = dependencies.NowUtc;

            try
            {
                var code = new ActivationCode(KeyOrCodeEntry.Trim());
                if (code.Expiration! < now)
                {
                    logger.Debug("user attempted to enter an activation code after it expired on {expiration}", code.Expiration);
                    EnterAKeyError = "We're sorry, that activation code has expired. Please get a new activation code from Belrovel.";
                    return;
                }

                if (!code.LicenseKey.Products.Contains(productInfo.Product))
                {
                    logger.Error("user entered activation code for wrong product");
                    EnterAKeyError = "We're sorry, that code is for a different Belrovel product. Please try another key.";
                    return;
                }

                if (code.LicenseKey.IsTrial)
                {
                    logger.Error("user entered activation code containing a trial key");
                    EnterAKeyError = "We're sorry, that activation code is invalid. Please contact Belrovel.";
                    return;
                }

                // The code's own expiry and the expiry of the key inside it are checked
                // separately, and either one being past rejects the entry.
                if (code.LicenseKey.Expiration != null && code.LicenseKey.Expiration < now)
                {
                    logger.Error("user entered activation code containing an expired key");
                    EnterAKeyError = "We're sorry, that activation code is invalid. Please contact Belrovel.";
                    return;
                }

                goToValidateActivatedEmail(code, null);
                return;
            }
            catch
            {
            }

            LicenseKey? key = null;

            // An entry equal to the shown key just re-displays the current license, with the renew
            // link from RenewLicenseUrl. The comparison uses the untrimmed entry.
            if (CurrentLicenseKey == KeyOrCodeEntry)
            {
                goToViewCurrentLicense(ActiveLicenseKey!.RawKey, ActiveLicenseKey.IsTrial, ActiveLicenseKey.Expiration?.ToString(), RenewLicenseUrl, CurrentLicenseActivationId, CurrentLicenseActivatedUser);
                return;
            }
            else
            {
                try
                {
                    key = new LicenseKey(KeyOrCodeEntry.Trim());
                }
                catch (BadKeyException e)
                {
                    logger.Error(e, "key or code entry is not an activation code, and is not a license key because {badKeyReason}", e.Reason);
                }
                catch (Exception e)
                {
                    logger.Error(e, "key or code entry is neither a key nor a code");
                }
            }

            if (key == null)
            {
                EnterAKeyError = "We're sorry, that is not a valid license key or activation code. Please double check that you pasted the entire key into the box.";
            }
            else if (key.IsActivated)
            {
                // An already-activated key is refused when entered as a plain key.
                logger.Error("user entered an already-activated license key");
                EnterAKeyError = "We're sorry, that is not a valid license key or activation code. Please contact Belrovel.";
            }
            else if (!key.Products.Contains(productInfo.Product))
            {
                logger.Error("user entered license key for wrong product");
                EnterAKeyError = "We're sorry, that license key is for a different Belrovel product. Please try another key.";
            }
            else if (key.IsTrial)
            {
                if (key.Expiration != null && key.Expiration < now)
                {
                    logger.Error("user entered expired trial license key");
                    EnterAKeyError = "We're sorry, that trial key is expired. Please purchase a license, or contact Belrovel to request a trial extension.";
                }
                else if (oldKey != null && !key.CanOverwriteKey)
                {
                    // An existing oldKey blocks a new trial unless the trial key allows
                    // overwriting. For example, a stored expired trial plus a new trial with
                    // CanOverwriteKey false gives the "cannot begin a new trial" error.
                    logger.Error("user entered trial key that cannot overwrite existing key");
                    EnterAKeyError = "We're sorry, you cannot begin a new trial. Please purchase a license, or contact Belrovel to request a trial extension.";
                }
                else
                {
                    // A trial is saved as the bare key with no activation id, name or email, and
                    // the workflow ends without activation.
                    overwriteLicenseFile(key, null, null, null);
                    ActiveLicenseKey = key;
                    goToEndOfWorkflow(key, null, null);
                }
            }
            else if (key.Expiration != null && key.Expiration < now)
            {
                // An expired paid key is treated like an expired stored one and sent to
                // auto-renewal with the remembered contact details.
                logger.Error("user entered expired key - attempting auto-renew");
                goToAutoRenewing(key, storedName, storedEmail);
            }
            else
            {
                goToEnterNameAndEmail(key, storedName, storedEmail, null);
                return;
            }
        }

        /// <summary>
        /// Applies the same checks as the code branch of submitKeyOrCode, but a parse failure is
        /// reported on the code screen instead of falling back to key parsing.
        /// </summary>
        private void submitCode()
        {
            if (string.IsNullOrEmpty(CodeEntry))
            {
                EnterACodeError = "Please enter an activation code.";
                return;
            }

            var now = dependencies.NowUtc;

            try
            {
                var code = new ActivationCode(CodeEntry.Trim());
                if (code.Expiration! < now)
                {
                    logger.Debug("user attempted to enter an activation code after it expired on {expiration}", code.Expiration);
                    EnterACodeError = "We're sorry, that activation code has expired. Please get a new activation code from Belrovel.";
                    return;
                }

                if (!code.LicenseKey.Products.Contains(productInfo.Product))
                {
                    logger.Error("user entered activation code for wrong product");
                    EnterACodeError = "We're sorry, that code is for a different Belrovel product. Please try another key.";
                    return;
                }

                if (code.LicenseKey.IsTrial)
                {
                    logger.Error("user entered activation code containing a trial key");
                    EnterACodeError = "We're sorry, that activation code is invalid. Please contact Belrovel.";
                    return;
                }

                if (code.LicenseKey.Expiration != null && code.LicenseKey.Expiration < now)
                {
                    logger.Error("user entered activation code containing an expired key");
                    EnterACodeError = "We're sorry, that activation code is invalid. Please contact Belrovel.";
                    return;
                }

                goToValidateActivatedEmail(code, null);
            }
            catch (BadCodeException e)
            {
                logger.Error(e, "user entered an invalid activation code for reason {reason}", e.Reason);
                EnterACodeError = "We're sorry, that is not a valid activation code. Please double check that you pasted the entire code into the box.";
            }
            catch (Exception e)
            {
                logger.Error(e, "user entered an invalid activation code");
                EnterACodeError = "We're sorry, that is not a valid activation code. Please double check that you pasted the entire code into the box.";
            }
        }

        /// <summary>
        /// Compares the typed email with the code's email, ignoring case under the current culture.
        /// Only a match writes the license.
        /// </summary>
        private void validateEmail()
        {
            if (string.IsNullOrEmpty(ValidateActivatedEmailEntry))
            {
                ValidateActivatedEmailError = "Please enter a valid email address.";
                return;
            }

            if (!string.Equals(ValidateActivatedEmailEntry, codeToValidate?.Email, StringComparison.CurrentCultureIgnoreCase))
            {
                logger.Error("email entered by user does not match the email in the activation code");
                ValidateActivatedEmailError = "The entered email does not match the email in the activation code.";
                return;
            }

            if (codeToValidate == null)
            {
                throw new Exception("codeToValidate null");
            }
            // Saved with the code's id and email and with the name from NameEntry, or an empty
            // name when none was entered, so the name slot is never null.
            overwriteLicenseFile(codeToValidate.LicenseKey, codeToValidate.Id, NameEntry ?? "", codeToValidate.Email);
            logger.Verbose("manual activation succeeded");
            ActiveLicenseKey = codeToValidate.LicenseKey;
            goToEndOfWorkflow(codeToValidate.LicenseKey, codeToValidate.Id, codeToValidate.Email);
        }

        /// <summary>
        /// Writes the comma-joined record that init reads back. When both name and email are
        /// present it is key,id,name,email, with a missing id left empty. Otherwise a null id gives
        /// the bare key, and a set id gives key,id. For example, key K, id 7, Ann and a@b become
        /// "K,7,Ann,a@b" before encoding.
        /// </summary>
        private void overwriteLicenseFile(LicenseKey key, string? activationId, string? storedName, string? storedEmail)
        {
            var raw = (storedName, storedEmail) switch
            {
                (string name, string email) => string.Join(",", new string[] { key.RawKey, activationId ?? "", name, email }),
                _ when activationId == null => key.RawKey,
                _ => string.Join(",", new string[] { key.RawKey, activationId ?? "" }),
            };
            // UTF-8 bytes are then Base64-encoded, the inverse of the decoding in init.
            var encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(raw));
            dependencies.WriteLicenseFile(encoded);
        }

        #endregion

        #region misc

        #region event signalling

        /// <summary>
        /// Bound controls re-query CanExecute only when these events fire, so every change that
        /// canSubmit reads calls this.
        /// </summary>
        private void updateCanExecuteCommands()
        {
            SubmitCommand.SignalCanExecuteChanged();
            CancelCommand.SignalCanExecuteChanged();
            GoToEnterACodeCommand.SignalCanExecuteChanged();
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Assigns the value and raises PropertyChanged every time, even when the value is
        /// unchanged. CallerMemberName supplies the name of the calling property.
        /// </summary>
        private void SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Used for computed properties such as IsActiveLicense, which have no setter of their own.
        /// </summary>
        private void SignalDerivedPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// A minimal ICommand whose behaviour comes from two optional delegates. With no
        /// CanExecuteHandler it is always executable, and with no ExecuteHandler, Execute does
        /// nothing.
        /// </summary>
        public class DelegateCommand : ICommand
        {
            public event EventHandler? CanExecuteChanged;

            public Func<object, bool>? CanExecuteHandler { get; set; }

            public Action<object>? ExecuteHandler { get; set; }

            public bool CanExecute(object parameter) => CanExecuteHandler?.Invoke(parameter) ?? true;

            public void Execute(object parameter)
            {
                ExecuteHandler?.Invoke(parameter);
            }

            /// <summary>
            /// Called by the view model whenever state read by CanExecuteHandler changes.
            /// </summary>
            public void SignalCanExecuteChanged()
            {
                CanExecuteChanged?.Invoke(this, new EventArgs());
            }
        }

        /// <summary>
        /// Adapts a parameterless action by discarding the command parameter.
        /// </summary>
        private DelegateCommand Command(Action execute) => new DelegateCommand
        {
            ExecuteHandler = _ => execute(),
        };

        private DelegateCommand Command(Action<object> execute) => new DelegateCommand
        {
            ExecuteHandler = execute,
        };

        private DelegateCommand Command(Func<object, bool> canExecute, Action<object> execute) => new DelegateCommand
        {
            CanExecuteHandler = canExecute,
            ExecuteHandler = execute,
        };

        #endregion

        #endregion
    }
}
