using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using ValtaTro.Sync;
using Warehouse.Business;
using Warehouse.Business.Entities;

namespace ValtaTro.Kiosk
{
    /// <summary>
    /// Small run-once/config flags kept as custom config marks
    /// (Warehouse.Business.Entities.CustomConfig) under the kiosk's own
    /// category and profile.
    /// </summary>
    public static class KioskMarks
    {
        private const string Category = "Kiosk";
        private const string Profile = "Kiosk";

        public const string SeedPartners = "seed.partners";
        public const string SeedPaymentTypes = "seed.paymenttypes";
        public const string FirstRunDone = "firstrun.done";
        public const string ItemsPending = "items.pending";
        // The license marks: key, then the anchor. The anchor is what keeps a clock setback from winning — see KioskLicense.
        public const string LicenseKey = "license.key";
        public const string LicenseLastSeen = "license.lastseen";

        // ----- The items this device created offline ------------------

        public static void AddPendingItem(string code)
            => PendingItems.Add(code);

        public static IReadOnlyList<string> PendingItemCodes()
            => PendingItems.Codes();

        // ----- reads ---------------------------------------------------

        public static long GetLong(string key, long fallback)
        {
            var mark = CustomConfig.Get(Category, Profile, key, string.Empty).FirstOrDefault();
            if (mark?.Data == null) return fallback;
            return long.TryParse(Encoding.UTF8.GetString(mark.Data), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : fallback;
        }

        /// <summary>The text stored under the key, or the fallback when there is none.</summary>
        public static string GetText(string key, string fallback = "")
        {
            var mark = CustomConfig.Get(Category, Profile, key, string.Empty).FirstOrDefault();
            return mark?.Data != null ? Encoding.UTF8.GetString(mark.Data) : fallback;
        }

        public static void SetText(string key, string value) => Write(key, Encoding.UTF8.GetBytes(value ?? string.Empty));

        public static void Set(string key, long value)
            => Write(key, Encoding.UTF8.GetBytes(value.ToString(CultureInfo.InvariantCulture)));

        private static void Write(string key, byte[] data)
        {
            var mark = CustomConfig.Get(Category, Profile, key, string.Empty).FirstOrDefault();
            if (mark == null || mark.Id == 0)
            {
                mark = new CustomConfig
                {
                    Category = Category,
                    Profile = Profile,
                    Key = key,
                    SubKey = string.Empty,
                    Format = "bin",
                    UserId = BusinessDomain.LoggedUser?.Id ?? 1,
                    Data = data
                };
            }
            else
            {
                mark.Data = data;
            }
            mark.CommitChanges();
        }
    }
}
