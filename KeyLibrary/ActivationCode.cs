using System;

namespace KeyLibrary
{
    public class BadCodeException : Exception
    {
        public BadKeyReason Reason { get; }

        public BadCodeException(BadKeyReason reason) : base(SignedText.Describe(reason, "activation code"))
        {
            Reason = reason;
        }
    }

    /// <summary>
    /// A genuine activation code: the same encoding as LicenseKey over the payload
    /// "rawKey|email|activationId|expiration", where the key inside must be genuine too.
    /// </summary>
    public class ActivationCode
    {
        public string RawCode { get; }
        public LicenseKey LicenseKey { get; }
        public string Email { get; }
        public string Id { get; }
        public DateTime? Expiration { get; }

        /// <summary>
        /// Throws BadCodeException, and no other exception, for anything but a genuine code.
        /// </summary>
        public ActivationCode(string? rawCode)
        {
            string[] fields = SignedText.Decode(rawCode, 4, out BadKeyReason reason) ?? throw new BadCodeException(reason);
            if (!SignedText.TryParseDate(fields[3], out DateTime? expiration)) { throw new BadCodeException(BadKeyReason.Malformed); }
            try { LicenseKey = new LicenseKey(fields[0]); }
            catch (BadKeyException e) { throw new BadCodeException(e.Reason); }
            RawCode = rawCode!;
            Email = fields[1];
            Id = fields[2];
            Expiration = expiration;
        }
    }
}
