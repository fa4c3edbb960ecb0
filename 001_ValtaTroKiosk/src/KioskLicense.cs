using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using ValtaTro.Sync;
using Warehouse.Business;
using Warehouse.Business.Licensing;
using Warehouse.Data;

namespace ValtaTro.Kiosk
{
    /// <summary>The kiosk's licence: its own product line and a six-digit device fingerprint, never the device serial. The key is kept as custom marks (declared in KioskMarks) and in a key file under CommonApplicationData, next to the anchor that keeps a clock setback from winning.</summary>
    public static class KioskLicense
    {
        public const string Product = "7";
        public const string Version = "2026-10-01";
        public const string BuyUrl = "https://shop.example/erp/#precio"; // where to buy a key
        public const string FileName = "license.lightasc";                // the key's copy under CommonApplicationData

        // --- the fingerprint: six digits, never the serial --------------

        public static string NumericFingerprint(string raw)
        {
            var v = (raw ?? string.Empty).Trim();
            if (v.Length == 0) return string.Empty;
            var hash = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(v));
            var n = Math.Abs(BitConverter.ToInt64(hash, 0));
            if (n == long.MinValue) n = 0;
            return n.ToString(CultureInfo.InvariantCulture).PadLeft(6, '0');
        }

        /// <summary>The challenge code for the device: its fingerprint digits, the licence version and the product mark. Null when the machine gives no fingerprint.</summary>
        public static ChallengeCode? Challenge(string rawFingerprint)
        {
            var digits = NumericFingerprint(rawFingerprint);
            return digits.Length == 0 ? null : new ChallengeCode(Product, Version, new Source(digits));
        }

        public static string Code(string rawFingerprint)
            => Challenge(rawFingerprint)?.Code() ?? string.Empty;

        // --- where it rests, and how a typed key becomes a saved one -----

        private static string FilePath() => Path.Combine(StoragePaths.CommonAppDataFolder, FileName);

        public static string StoredKey()
        {
            var mark = KioskMarks.GetText(KioskMarks.LicenseKey);
            if (mark.Length > 0) return mark;
            var (key, _) = ReadFile();
            if (key.Length > 0) KioskMarks.SetText(KioskMarks.LicenseKey, key);
            return key;
        }

        /// <summary>Verify the typed key and keep it here (marks + the key file). Refusal is a sentence, never a key saved on the device's word.</summary>
        public static bool TrySave(string rawFingerprint, string key, DateTime now, out string refused)
        {
            refused = string.Empty;
            var challenge = Challenge(rawFingerprint);
            if (challenge == null) { refused = Translator.GetString("This device gives no fingerprint: the licence cannot be tied to it."); return false; }
            var clean = (key ?? string.Empty).Replace("-", "").Replace(" ", "").Trim();
            if (!challenge.Validate(clean, now)) { refused = Translator.GetString("The key is not for this device, this version or today."); return false; }
            KioskMarks.SetText(KioskMarks.LicenseKey, clean);
            WriteFile(clean, LastSeen());
            return true;
        }

        // --- the anchor that keeps a clock setback from winning ----------

        public static DateTime LastSeen()
        {
            var last = new DateTime(Math.Max(KioskMarks.GetLong(KioskMarks.LicenseLastSeen, 0), ReadFile().LastSeen));
            var now = LicenseGrant.ServerClock();
            return last > now ? last : now;
        }

        /// <summary>Advance the anchor: marks (the device's own memory) and the key file beside them — CommonApplicationData survives a database restore, so it is the copy that holds when the database one does not.</summary>
        public static void Touch(DateTime now)
        {
            if (now <= LastSeen()) return;
            KioskMarks.Set(KioskMarks.LicenseLastSeen, now.Ticks);
            WriteFile(StoredKey(), now);
        }

        /// <summary>True when the clock is so far behind the last anchor that time has gone backwards on purpose.</summary>
        public static bool ClockWentBack(DateTime now)
        {
            var last = LastSeen();
            return last > DateTime.MinValue + ClockTolerance && now < last - ClockTolerance;
        }

        /// <summary>What unlocks the device: its own key, the grant of a licensed central, or nothing (the free version).</summary>
        public sealed record Status(Kind Kind, string Reason, DateTime? Until)
        {
            public bool CanHideAds => Kind != Kind.Free;
            public bool IsFree => Kind == Kind.Free;
        }

        /// <summary>Licensed is the device's own key; granted is the central's; free is neither.</summary>
        public enum Kind { Licensed, Granted, Free }

        /// <summary>How far the clock may fall behind the anchor before it counts as set back.</summary>
        public static readonly TimeSpan ClockTolerance = TimeSpan.FromDays(1);

        public static Status Evaluate(string rawFingerprint, DateTime now, bool hasCentral)
        {
            if (ClockWentBack(now))
                return new Status(Kind.Free, Translator.GetString("The device's clock is behind the last time it saw: the licence counts again once it is set right. Meanwhile it works as the free version."), LastSeen());

            var key = StoredKey();
            var challenge = Challenge(rawFingerprint);
            if (key.Length > 0 && challenge != null && challenge.Validate(key, now))
            {
                var info = ChallengeCode.Describe(key);
                var expires = info == null ? null : ChallengeCode.ExpiresOn(info);
                return new Status(Kind.Licensed,
                    expires == null ? Translator.GetString("Licensed on this device.")
                                    : string.Format(Translator.GetString("Licensed on this device until {0}."), expires.Value.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)), expires);
            }

            if (hasCentral)
            {
                var granted = LicenseGrant.GrantedOn();
                if (granted == DateTime.MinValue)
                    return new Status(Kind.Granted, Translator.GetString("Licensed through its central."), null);
                var until = granted.AddDays(30);
                if (LicenseGrant.Licensed() && now <= until)
                    return new Status(Kind.Granted, string.Format(Translator.GetString("Licensed through its central; sync before {0} to keep it."), until.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)), until);
                return !LicenseGrant.Licensed()
                    ? new Status(Kind.Free, Translator.GetString("The central is not licensed: this terminal works as the free version, with SyneVik's news. A key of its own removes them."), null)
                    : new Status(Kind.Free, string.Format(Translator.GetString("The central has not been reached since {0}: it works as the free version until it syncs, or with a key of its own."), granted.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)), null);
            }

            return new Status(Kind.Free, Translator.GetString("It sells, buys and reports with no time limit, and shows SyneVik's news. A licence removes them."), null);
        }

        // --- what ProgramData keeps: key, then the anchor below it --------

        private static (string Key, long LastSeen) ReadFile()
        {
            try
            {
                var path = FilePath();
                if (!File.Exists(path)) return (string.Empty, 0);
                var lines = File.ReadAllLines(path);
                var key = lines.Length > 0 ? lines[0].Trim() : string.Empty;
                var last = lines.Length > 1 && long.TryParse(lines[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var t) ? t : 0;
                return (key, last);
            }
            catch (Exception) { return (string.Empty, 0); } // unreadable is no key and no anchor
        }

        private static void WriteFile(string key, DateTime lastSeen)
        {
            try { Directory.CreateDirectory(StoragePaths.CommonAppDataFolder); File.WriteAllText(FilePath(), key + "\n" + lastSeen.Ticks.ToString(CultureInfo.InvariantCulture) + "\n"); }
            catch (Exception) { /* the marks keep what this copy missed */ }
        }

        /// <summary>Delete the key file.</summary>
        public static void DeleteFile()
        {
            var path = FilePath();
            if (File.Exists(path)) File.Delete(path);
        }

        // --- the device source ------------------------------------------

        private sealed class Source(string digits) : IFingerprintSource
        {
            public string Value() => digits;
            public bool IsDongle() => false;
        }
    }
}
