/*
 * Names each step LicensingVM's Screen can show; the tests see EnterAKey when no genuine licence
 * is found.
 */
namespace KeyLibrary.New
{
    /// <summary>
    /// The screens of LicensingVM's workflow.
    /// </summary>
    public enum LicensingScreens
    {
        EnterAKey,
        ViewCurrentLicense,
        AutoRenewing,
        AutoRenewalFailed,
        EnterNameAndEmail,
        Activating,
        AutomaticActivationFailed,
        EnterACode,
        ValidateActivatedEmail,
        PleaseContactBelrovel
    }
}
