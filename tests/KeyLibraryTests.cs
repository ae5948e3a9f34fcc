/*
 * Checks the licence code against input that is never genuine: forged or damaged keys and codes,
 * missing or damaged licence files, and product-code lookups. Forge produces text that passes
 * every format check in SignedText.Decode but fails the signature check, so the tests can tell
 * Forged apart from Malformed. Both view models run over test dependencies whose network and write
 * members throw, so a test that reached a server or wrote a file would fail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using KeyLibrary;
using KeyLibrary.New;
using Xunit;

namespace Security.Tests
{
    public class KeyLibraryTests
    {
        // Well-formed keys and codes whose signature is zeros: forged, so never genuine.
        static string Forge(string payload) =>
            Convert.ToBase64String(Encoding.UTF8.GetBytes(payload).Concat(new byte[64]).ToArray()).TrimEnd('=').Replace('+', '-').Replace('/', '.');
        /// <summary>
        /// This has the five fields LicenseKey expects: code 0, flag A, one user, no expiration and
        /// a name. Decode verifies the signature before any field is read, so code 0 is never
        /// looked up and the reason is Forged.
        /// </summary>
        static readonly string ForgedKey = Forge("0|A|1||Forger");
        /// <summary>
        /// This has the four fields ActivationCode expects, with ForgedKey first. The code's own
        /// signature fails first, so Forged comes from the code itself, not from the key inside it.
        /// </summary>
        static readonly string ForgedCode = Forge(ForgedKey + "|a@b.c|id|");

        class Dependencies : ILicensingDependencies
        {
            public ReadLicenseFileResult File = new ReadLicenseFileResult(false, null, null);
            public string? Clipboard;
            public DateTime NowUtc => DateTime.UtcNow;
            public bool OpenUrl(string url) => true;
            public Task<ActivationKeysResult> PostToActivationKeys(string name, string email, string licenseKey, CancellationToken token) => throw new InvalidOperationException();
            public Task<WasKeyRenewedResult> PostToWasKeyRenewed(string expiredLicenseKey, CancellationToken token) => throw new InvalidOperationException();
            public string? ReadClipboard() => Clipboard;
            public ReadLicenseFileResult ReadLicenseFile() => File;
            public bool WriteClipboard(string? contents) => true;
            public bool WriteLicenseFile(string contents) => throw new InvalidOperationException();
        }

        /// <summary>
        /// Putting ForgedKey on the clipboard lets tests check what Init does with clipboard text
        /// that is not genuine. The last constructor argument throws if it is ever invoked.
        /// </summary>
        static LicensingVM StartLicensingVM(string? fileContents = null)
        {
            var dependencies = new Dependencies { Clipboard = ForgedKey };
            if (fileContents != null) { dependencies.File = new ReadLicenseFileResult(true, null, fileContents); }
            var vm = new LicensingVM(new ProductInfo(Products.SPV, "Demo"), dependencies, Serilog.Core.Logger.None, _ => throw new InvalidOperationException());
            vm.Init();
            return vm;
        }

        /// <summary>
        /// Null leaves the test dependencies reporting no file, while the second case reports a
        /// file whose text has a space and '!', so it cannot be base64; both paths must reach
        /// EnterAKey.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("not base64!")]
        public void LicensingVM_WithoutAUsableLicenseFile_AsksForAKey(string? fileContents)
        {
            var vm = StartLicensingVM(fileContents);
            Assert.Equal(LicensingScreens.EnterAKey, vm.Screen);
            Assert.Equal("Welcome to Demo!", vm.EnterAKeyHeader);
            Assert.Null(vm.ActiveLicenseKey);
            // the clipboard holds a forged key, which is not prefilled
            Assert.Null(vm.KeyOrCodeEntry);
        }

        [Fact]
        public void LicensingVM_RejectsKeysAndCodesThatAreNotGenuine()
        {
            var vm = StartLicensingVM();
            // A malformed entry and a forged key get the same message, so the user is not told
            // which check failed.
            foreach (string entry in new[] { "garbage", ForgedKey })
            {
                vm.KeyOrCodeEntry = entry;
                vm.SubmitCommand.Execute(null!);
                Assert.Equal("We're sorry, that is not a valid license key or activation code. Please double check that you pasted the entire key into the box.", vm.EnterAKeyError);
                Assert.Equal(LicensingScreens.EnterAKey, vm.Screen);
            }

            vm.GoToEnterACodeCommand.Execute(null!);
            Assert.Equal(LicensingScreens.EnterACode, vm.Screen);
            vm.CodeEntry = ForgedCode;
            vm.SubmitCommand.Execute(null!);
            Assert.Equal("We're sorry, that is not a valid activation code. Please double check that you pasted the entire code into the box.", vm.EnterACodeError);
            Assert.Null(vm.ActiveLicenseKey);
        }

        /// <summary>
        /// The file reader reports a file exactly when contents are given, and writes always report
        /// success. logs.Add collects the LogRequests passed to it for later assertions.
        /// </summary>
        static LicenseManagementViewModel NewLicenseManagement(string? fileContents, List<LogRequest> logs) =>
            new LicenseManagementViewModel(Products.SPV, "Demo", DateTime.UtcNow, null, new WebActivator(),
                () => new ReadLicenseFileResult(fileContents != null, null, fileContents),
                contents => new LicenseFileWriteResult(true), () => ForgedKey, text => { }, url => { }, logs.Add, "1.0");

        [Fact]
        public async Task LicenseManagement_WithoutLicenseFile_ShowsKeyEntryAndRejectsAForgedKey()
        {
            var logs = new List<LogRequest>();
            var vm = NewLicenseManagement(null, logs);
            vm.Init();
            Assert.True(vm.IsVisible);
            Assert.Equal(LicenseManagementScreens.EnterAKey, vm.Screen);
            Assert.Equal("Welcome to Demo!", vm.EnterAKeyHeader);
            Assert.Equal("", vm.SubmittedKeyOrCode);

            vm.SubmittedKeyOrCode = ForgedKey;
            await vm.Submit();
            Assert.Equal(LicenseManagementViewModel.ReadDescription(LicenseManagementMessages.InvalidLicenseKeyOrActivationCode), vm.ErrorMessage);
            // The user sees the generic message while the error log carries the reason name
            // Forged.
            Assert.Contains(logs, log => log.IsError && log.Message.Contains("Forged"));
            Assert.Equal(LicenseManagementScreens.EnterAKey, vm.Screen);
        }

        [Theory]
        [InlineData("garbage")]
        [InlineData("a2V5LGlkLGV4dHJh")] // "key,id,extra"
        [InlineData("a2V5LGlk")] // "key,id"
        public void LicenseManagement_DamagedLicenseFile_HasNoAcceptedKey(string fileContents)
        {
            var logs = new List<LogRequest>();
            // Each damaged file leaves AcceptedLicenseKey null and yields at least one log entry;
            // the constructor does not throw.
            Assert.Null(NewLicenseManagement(fileContents, logs).AcceptedLicenseKey);
            Assert.NotEmpty(logs);
        }

        [Fact]
        public void KeysAndCodes_AreRejectedWithTheirReason()
        {
            // Traced through Decode: null is empty, and a/b holds a slash, which raw text never
            // may. abcde pads to eight characters ending in three '=', which base64 rejects. The
            // last, seven characters, decodes to five bytes, no more than the 64-byte signature.
            foreach (string? malformed in new[] { null, "a/b", "abcde", "c2hvcnQ" })
            {
                Assert.Equal(BadKeyReason.Malformed, Assert.Throws<BadKeyException>(() => new LicenseKey(malformed)).Reason);
                Assert.Equal(BadKeyReason.Malformed, Assert.Throws<BadCodeException>(() => new ActivationCode(malformed)).Reason);
            }
            Assert.Equal(BadKeyReason.Forged, Assert.Throws<BadKeyException>(() => new LicenseKey(ForgedKey)).Reason);
            Assert.Equal(BadKeyReason.Forged, Assert.Throws<BadCodeException>(() => new ActivationCode(ForgedCode)).Reason);
        }

        [Fact]
        public void ProductCodes_MapCodesToProducts()
        {
            // GetCode is not the inverse of GetProduct for every code: 7 gives SSC, yet SSC gives
            // back 5.
            Assert.Equal(Products.SSC, ProductCodes.GetProduct(7));
            Assert.Null(ProductCodes.GetProduct(13));
            Assert.Equal(5, ProductCodes.GetCode(Products.SSC));
        }
    }
}
