using System;
using System.Threading;
using System.Threading.Tasks;

namespace KeyLibrary.New
{
    /// <summary>
    /// What LicensingVM needs from its host: the clock, the browser, the clipboard, the license
    /// file and the vendor's activation and subscription services.
    /// </summary>
    public interface ILicensingDependencies
    {
        DateTime NowUtc { get; }
        bool OpenUrl(string url);
        Task<ActivationKeysResult> PostToActivationKeys(string name, string email, string licenseKey, CancellationToken token);
        Task<WasKeyRenewedResult> PostToWasKeyRenewed(string expiredLicenseKey, CancellationToken token);
        string? ReadClipboard();
        ReadLicenseFileResult ReadLicenseFile();
        bool WriteClipboard(string? contents);
        bool WriteLicenseFile(string contents);
    }
}
