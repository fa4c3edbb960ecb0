using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Warehouse.Business.Licensing
{
    /// <summary>Where a device's fingerprint comes from: the machine itself, or a dongle plugged into it.</summary>
    public interface IFingerprintSource
    {
        string Value();
        bool IsDongle();
    }

    /// <summary>The readable part of a key: the challenge code it was issued for and the last day it is good (null: no end).</summary>
    public class KeyDescription
    {
        internal KeyDescription(string readable, string code, DateTime? expires, byte[] signature)
        {
            Readable = readable;
            Code = code;
            Expires = expires;
            Signature = signature;
        }

        internal string Code { get; }
        internal DateTime? Expires { get; }
        internal string Readable { get; }
        internal byte[] Signature { get; }
    }

    /// <summary>
    /// The challenge code of a device, and the check of the keys issued for it. The code is a short hash
    /// of the product, its licence version and the device's fingerprint. A key is issued outside the program:
    /// its readable part (expiry date yyyyMMdd or 00000000 for none, then the challenge code) followed by the
    /// issuer's ECDSA P-256 / SHA-256 signature of that part, all in Crockford's base 32. The program holds
    /// only the public half of the issuer's pair, so it can check keys but never make one.
    /// </summary>
    public class ChallengeCode
    {
        /// <summary>The public half of the issuer's key pair (SubjectPublicKeyInfo, base 64).</summary>
        const string IssuerPublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE77/onyRKptWVRF2NIMbQYu+dDUJqRFq4dLtaTWGlXyxsoGwJSe5dxX704JmfMZZscmj4fggkTAKZ2PHKTU2JeQ==";
        /// <summary>What the signature covers before the readable part, so no other signed text passes for a key.</summary>
        const string SignedPrefix = "ValtaTro licence key\n";
        const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
        const string NoExpiry = "00000000";
        const int DateLength = 8;
        const int CodeLength = 10;
        const int SignatureBytes = 64;
        static readonly int SignatureLength = (SignatureBytes * 8 + 4) / 5;

        readonly string product;
        readonly string version;
        readonly IFingerprintSource source;

        public ChallengeCode(string product, string version, IFingerprintSource source)
        {
            this.product = product ?? string.Empty;
            this.version = version ?? string.Empty;
            this.source = source ?? throw new ArgumentNullException(nameof(source));
        }

        /// <summary>The code the device shows to get a key: ten characters, the same for the same product, version and fingerprint; empty with no fingerprint.</summary>
        public string Code()
        {
            var fingerprint = (source.Value() ?? string.Empty).Trim();
            if (fingerprint.Length == 0)
                return string.Empty;
            var text = product + "\n" + version + "\n" + (source.IsDongle() ? "dongle" : "device") + "\n" + fingerprint;
            return Encode(SHA256.HashData(Encoding.UTF8.GetBytes(text)), CodeLength);
        }

        /// <summary>True only for a key signed by the issuer, for this challenge code, that has not expired at <paramref name="now"/>.</summary>
        public bool Validate(string key, DateTime now)
        {
            var description = Describe(key);
            var code = Code();
            if (description == null || code.Length == 0 || description.Code != code)
                return false;
            if (description.Expires != null && now.Date > description.Expires.Value)
                return false;
            try
            {
                using var issuer = ECDsa.Create();
                issuer.ImportSubjectPublicKeyInfo(Convert.FromBase64String(IssuerPublicKey), out _);
                return issuer.VerifyData(Encoding.ASCII.GetBytes(SignedPrefix + description.Readable), description.Signature, HashAlgorithmName.SHA256);
            }
            catch (CryptographicException)
            {
                return false;
            }
        }

        /// <summary>The readable part of a key (dashes, spaces and case do not matter); null when it is not shaped as a key. It does not check the signature.</summary>
        public static KeyDescription Describe(string key)
        {
            var clean = Normalize(key);
            if (clean == null || clean.Length != DateLength + CodeLength + SignatureLength)
                return null;

            var date = clean[..DateLength];
            DateTime? expires = null;
            if (date != NoExpiry)
            {
                if (!DateTime.TryParseExact(date, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
                    return null;
                expires = day;
            }

            var signature = Decode(clean[(DateLength + CodeLength)..], SignatureBytes);
            if (signature == null)
                return null;
            return new KeyDescription(clean[..(DateLength + CodeLength)], clean.Substring(DateLength, CodeLength), expires, signature);
        }

        /// <summary>The last day the key is good; null when it has no end.</summary>
        public static DateTime? ExpiresOn(KeyDescription description) => description?.Expires;

        /// <summary>The key in upper case without separators, with the letters mistaken for digits read as digits; null when another character is in it.</summary>
        static string Normalize(string key)
        {
            var text = new StringBuilder();
            foreach (var c in (key ?? string.Empty).ToUpperInvariant())
            {
                if (c == '-' || char.IsWhiteSpace(c))
                    continue;
                var read = c == 'O' ? '0' : c == 'I' || c == 'L' ? '1' : c;
                if (Alphabet.IndexOf(read) < 0)
                    return null;
                text.Append(read);
            }
            return text.ToString();
        }

        /// <summary>The first bits of the bytes as that many characters, five bits each.</summary>
        static string Encode(byte[] bytes, int length)
        {
            var text = new StringBuilder(length);
            for (var i = 0; i < length; i++)
            {
                var value = 0;
                for (var bit = i * 5; bit < i * 5 + 5; bit++)
                    value = (value << 1) | (bit / 8 < bytes.Length ? (bytes[bit / 8] >> (7 - bit % 8)) & 1 : 0);
                text.Append(Alphabet[value]);
            }
            return text.ToString();
        }

        /// <summary>The characters back as that many bytes; null when the bits left over are not zero.</summary>
        static byte[] Decode(string text, int count)
        {
            var bytes = new byte[count];
            for (var i = 0; i < text.Length; i++)
            {
                var value = Alphabet.IndexOf(text[i]);
                for (var b = 0; b < 5; b++)
                {
                    var bit = i * 5 + b;
                    var on = (value >> (4 - b)) & 1;
                    if (bit / 8 < count)
                        bytes[bit / 8] |= (byte)(on << (7 - bit % 8));
                    else if (on != 0)
                        return null;
                }
            }
            return bytes;
        }
    }
}
