using System;
using System.Collections.Generic;
using System.Linq;
using Warehouse.Business.Entities;

namespace ValtaTro.Kiosk
{
    /// <summary>
    /// Per-operation permissions: one user restriction row per denial, keyed by the
    /// same menu and button names the rest of the program uses.
    ///
    /// They are denials, and everything is allowed until its key appears.
    ///
    /// Loaded once when somebody signs in, cleared when they leave, and a failure to
    /// read them stops the sign-in rather than granting everything.
    /// </summary>
    public static class KioskPermissions
    {
        /// <summary>
        /// Ordinal comparison, so keys match case-sensitively. Every change assigns a new set
        /// instead of mutating this one.
        /// </summary>
        private static HashSet<string> denied = new HashSet<string>(StringComparer.Ordinal);

        // The keys the kiosk consults.
        public const string Sell = "mnuOperSales";
        public const string Tables = "mnuRestaurantTables";

        // The restaurant register's operation buttons.
        public const string NewOperation = "resSTNewOperation";
        public const string Finish = "resSTFinishOperation";
        public const string DeleteRow = "resSTDeleteRow";
        public const string DeleteAllRows = "resSTDeleteAllRows";
        public const string Discount = "resSTChangeDiscount";
        public const string Split = "resSTSplitOperation";
        public const string Merge = "resSTMergeOperation";
        public const string Modifiers = "resSTEditModifiers";
        public const string PrintReceipt = "resSTPrintReceipt";
        // Changing the partner an operation goes out to.
        public const string ChangePartner = "resSTChangePartner";

        public const string EditPartner = "mnuEditPartners";
        public const string EditItems = "mnuEditGoods";
        public const string NewItem = "mnuEditGoodsbtnNew";
        public const string EditItem = "mnuEditGoodsbtnEdit";
        // A sale that gives stock back.
        public const string SaleReturn = "resSTSaleReturn";
        // Incoming deliveries and waste.
        public const string Purchases = "mnuOperDeliveries";
        public const string Waste = "mnuOperWaste";

        public const string StockTaking = "mnuEditAdminRevision";

        // The register's own report.
        public const string Reports = "mnuRepTerminal";

        // The shift and the cash-up; showing the expected amount is a separate key.
        public const string Shift = "resSTShift";
        public const string ShiftExpected = "resSTShiftShowPendingQuantity";

        // The central's panels, the Devices panel, and setup.
        public const string Central = "mnuExportImport";
        public const string Devices = "mnuEditDevices";
        public const string Setup = "mnuToolsSetup";

        /// <summary>
        /// A reference taken earlier keeps the old keys, because Load, Clear and Set replace the
        /// set rather than edit it.
        /// </summary>
        public static IReadOnlyCollection<string> Denied => denied;

        public static void Load(User user)
        {
            // With no user, or an id of zero or below, nothing is denied.
            if (user == null || user.Id <= 0) { Clear(); return; }
            try
            {
                // The new set is built in full before it is assigned, so a failed read never
                // leaves a half-filled set. Rows with an empty name are dropped, and duplicate
                // names collapse to one key.
                denied = new HashSet<string>(
                    UserRestriction.GetByUser(user.Id).Select(r => r.Name).Where(n => !string.IsNullOrEmpty(n)),
                    StringComparer.Ordinal);
            }
            catch (Exception)
            {
                // This drops the previous user's denials, and the rethrow lets the caller stop the
                // sign-in.
                Clear();
                throw;
            }
        }

        public static void Clear() => denied = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>True when the key is not denied — which is every key for a user with none.</summary>
        public static bool Can(string key) => string.IsNullOrEmpty(key) || !denied.Contains(key);

        public static bool Cannot(string key) => !Can(key);

        /// <summary>Replace the denied keys.</summary>
        public static void Set(params string[] keys) => denied = new HashSet<string>(keys ?? Array.Empty<string>(), StringComparer.Ordinal);
    }
}
