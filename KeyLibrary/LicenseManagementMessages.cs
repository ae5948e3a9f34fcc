/*
 * Gives each message of LicenseManagementViewModel a member whose DescriptionAttribute, from
 * System.ComponentModel, holds the text shown to the user, so the wording sits beside the name and
 * is read back through ReadDescription. Members take numeric values from zero in declaration
 * order, so reordering them changes those values.
 */
using System.ComponentModel;

namespace KeyLibrary
{
    /// <summary>
    /// Messages shown by LicenseManagementViewModel; ReadDescription returns each one's text.
    /// </summary>
    public enum LicenseManagementMessages
    {
        /// <summary>
        /// KeyLibraryTests reads this text through ReadDescription after a forged key is submitted.
        /// It also asserts the same wording as a literal for LicensingVM's EnterAKeyError, where
        /// garbage and a forged key get identical text.
        /// </summary>
        [Description("We're sorry, that is not a valid license key or activation code. Please double check that you pasted the entire key into the box.")]
        InvalidLicenseKeyOrActivationCode,
        [Description("We're sorry, your maintenance plan has expired, and your license key will not work with this version. Please purchase a subscription.")]
        MaintenanceExpired,
        [Description("We're sorry, that license key is for a different Belrovel product. Please try another key.")]
        DifferentProduct,
        [Description("We're sorry, that trial key is expired. Please purchase a license, or contact Belrovel to request a trial extension.")]
        TrialKeyExpired,
        [Description("We're sorry, you cannot begin a new trial. Please purchase a license, or contact Belrovel to request a trial extension.")]
        TrialNoOverwriteExpired,
        [Description("We're sorry, your license has expired. Please enter your new license key (or activation code).")]
        LicenseExpired,
        [Description("We're sorry, that activation code is invalid. Please contact Belrovel.")]
        ActivationInvalid,
        [Description("The entered email does not match the email in the activation code.")]
        EmailDoesNotMatch,
        [Description("The license could not be activated due to a problem with the entered name or email. Please check them and try again.")]
        NameAndOrEmailInvalid
    }
}
