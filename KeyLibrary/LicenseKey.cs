using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace KeyLibrary
{
    /// <summary>
    /// Why a license key or activation code was rejected.
    /// </summary>
    public enum BadKeyReason
    {
        Malformed,
        Forged,
        UnknownProduct
    }

    public class BadKeyException : Exception
    {
        public BadKeyReason Reason { get; }

        public BadKeyException(BadKeyReason reason) : base(SignedText.Describe(reason, "license key"))
        {
            Reason = reason;
        }
    }

    /// <summary>
    /// A genuine license key. The raw key is base64 of a UTF-8 payload
    /// "codes|flags|users|expiration|name" followed by its ECDSA P-256 / SHA-256 signature, with
    /// '+' written as '-', '/' as '.' and no padding, so it holds only letters, digits, '-' and '.'.
    /// Codes are product codes joined by '+'; flags are the letters T (trial), S (subscription),
    /// A (activated) and O (can overwrite a stored key); expiration is yyyy-MM-dd, or empty for
    /// never.
    /// </summary>
    public class LicenseKey
    {
        public string RawKey { get; }
        public string Name { get; }
        public IReadOnlyList<Products> Products { get; }
        public DateTime? Expiration { get; }
        public bool IsTrial { get; }
        public bool IsSubscription { get; }
        public bool IsActivated { get; }
        public int NumUsers { get; }
        public bool CanOverwriteKey { get; }

        /// <summary>
        /// Throws BadKeyException, and no other exception, for anything but a genuine key.
        /// </summary>
        public LicenseKey(string? rawKey)
        {
            string[] fields = SignedText.Decode(rawKey, 5, out BadKeyReason reason) ?? throw new BadKeyException(reason);
            var products = new List<Products>();
            foreach (string code in fields[0].Split('+'))
            {
                if (!int.TryParse(code, NumberStyles.None, CultureInfo.InvariantCulture, out int number)) { throw new BadKeyException(BadKeyReason.Malformed); }
                products.Add(ProductCodes.GetProduct(number) ?? throw new BadKeyException(BadKeyReason.UnknownProduct));
            }
            if (fields[1].Any(flag => !"TSAO".Contains(flag))
                || !int.TryParse(fields[2], NumberStyles.None, CultureInfo.InvariantCulture, out int numUsers)
                || !SignedText.TryParseDate(fields[3], out DateTime? expiration))
            {
                throw new BadKeyException(BadKeyReason.Malformed);
            }
            RawKey = rawKey!;
            Products = products;
            IsTrial = fields[1].Contains('T');
            IsSubscription = fields[1].Contains('S');
            IsActivated = fields[1].Contains('A');
            CanOverwriteKey = fields[1].Contains('O');
            NumUsers = numUsers;
            Expiration = expiration;
            Name = fields[4];
        }
    }

    /// <summary>
    /// Decodes and verifies the signed text that license keys and activation codes are made of.
    /// Only the public key is held here; keys and codes are signed elsewhere.
    /// </summary>
    internal static class SignedText
    {
        private const int SignatureLength = 64;
        private static readonly byte[] PublicKey = Convert.FromBase64String(
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEVnugn+GtHWp/jL9iqhr49jzuLvYLPMKYGoDyekhuH2ghPEKi71nGCkN/OQndYmhlVRA9GT/u1NwRAzi7j4tZdg==");

        /// <summary>
        /// Returns the payload's fields split on '|', exactly fieldCount of them (the last one may
        /// hold '|'), or null with the reason when the text is not genuine.
        /// </summary>
        public static string[]? Decode(string? raw, int fieldCount, out BadKeyReason reason)
        {
            reason = BadKeyReason.Malformed;
            if (string.IsNullOrEmpty(raw) || raw.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-' && c != '.')) { return null; }
            string base64 = raw.Replace('-', '+').Replace('.', '/');
            byte[] bytes;
            try { bytes = Convert.FromBase64String(base64.PadRight((base64.Length + 3) / 4 * 4, '=')); }
            catch (FormatException) { return null; }
            if (bytes.Length <= SignatureLength) { return null; }

            byte[] payload = bytes[..^SignatureLength];
            using (ECDsa ecdsa = ECDsa.Create())
            {
                ecdsa.ImportSubjectPublicKeyInfo(PublicKey, out _);
                if (!ecdsa.VerifyData(payload, bytes[^SignatureLength..], HashAlgorithmName.SHA256))
                {
                    reason = BadKeyReason.Forged;
                    return null;
                }
            }
            string[] fields = Encoding.UTF8.GetString(payload).Split('|', fieldCount);
            return fields.Length == fieldCount ? fields : null;
        }

        /// <summary>
        /// Empty text is no expiration (null); other text must be a yyyy-MM-dd date, read as UTC.
        /// </summary>
        public static bool TryParseDate(string text, out DateTime? date)
        {
            date = null;
            if (text.Length == 0) { return true; }
            if (!DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime parsed)) { return false; }
            date = parsed;
            return true;
        }

        public static string Describe(BadKeyReason reason, string what) => reason switch
        {
            BadKeyReason.Forged => $"the {what} is not signed by Belrovel",
            BadKeyReason.UnknownProduct => $"the {what} names a product code that is not known",
            _ => $"the {what} is not in the expected format",
        };
    }
}
