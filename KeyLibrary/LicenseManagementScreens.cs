/*
 * Names each screen LicenseManagementViewModel's Screen property can hold; values number from zero
 * in declaration order, so reordering changes them.
 */
namespace KeyLibrary
{
    /// <summary>
    /// The screens of LicenseManagementViewModel's dialog.
    /// </summary>
    public enum LicenseManagementScreens
    {
        EnterAKey,
        EnterNameAndEmail,
        Activating,
        ActivationIsSuccess,
        ActivationDenied,
        LicenseKeyNotFound,
        AutomaticActivationFailed,
        WebActivation,
        EnterACode,
        ValidateActivatedEmail,
        TrialIsSuccess,
        EasyLicenseIsSuccess,
        CurrentKeyInfo
    }
}
