using System;
using System.Globalization;
using ValtaTro.Sync;
using Warehouse.Business;
using Warehouse.Business.Entities;

namespace ValtaTro.Kiosk
{
    /// <summary>
    /// Partner creation for the kiosk's customer screen. Terminal wires the values in; this side
    /// knows the rules: the code is minted from the terminal code and the moment the
    /// terminal keyed them, and a record without a name is not saved.
    /// </summary>
    public static class KioskPartners
    {
        /// <summary>
        /// Only Name is required; the other fields may be null and are then stored as empty
        /// strings.
        /// </summary>
        public sealed record Fields(string Name, string Phone, string Email, string Address, string Note, string Card);

        /// <summary>T&lt;terminal&gt;-&lt;yyMMddHHmmss&gt;: the terminal that keyed it, and the moment.</summary>
        public static string NewCode(string terminalCode, DateTime now)
            => "T" + ((terminalCode ?? string.Empty).Trim() is var terminal && terminal.Length > 0 ? terminal : "0") + "-" + now.ToString("yyMMddHHmmss", CultureInfo.InvariantCulture);

        /// <summary>
        /// Save a new partner into the given partner group (or the default one); returns the entity,
        /// not bound to any form. Throws when the name is missing.
        /// </summary>
        public static Partner Create(Fields fields, long groupId, string terminalCode)
        {
            Validate(fields);
            // A blank or whitespace terminal code becomes "0", so the code still reads
            // T0-yyMMddHHmmss.
            var partner = new Partner { Code = NewCode(terminalCode, BusinessDomain.Now) };
            // A group id of zero or below falls back to group 1.
            partner.GroupId = groupId > 0 ? groupId : 1;
            Apply(partner, fields);
            // Commit only after Apply, so the first saved row already carries every field.
            partner.CommitChanges();
            return partner;
        }

        /// <summary>Edit an existing partner in place. Throws when the name was cleared, so a bad edit never reaches the database.</summary>
        public static Partner Update(Partner partner, Fields fields)
        {
            // Validation runs before Apply, so a cleared name leaves the entity untouched in
            // memory as well as in the database.
            Validate(fields);
            Apply(partner, fields);
            partner.CommitChanges();
            return partner;
        }

        private static void Validate(Fields fields)
        {
            if (string.IsNullOrWhiteSpace(fields.Name))
                throw new InvalidOperationException(Translator.GetString("A name is required."));
        }

        private static void Apply(Partner partner, Fields fields)
        {
            // Name is non-null here because Validate rejects null, empty and whitespace names.
            partner.Name = fields.Name.Trim();
            partner.Name2 = partner.Name; // PARTNERS keeps a short name beside the long one; the screen shows one name
            partner.Telephone = (fields.Phone ?? string.Empty).Trim();
            partner.Email = (fields.Email ?? string.Empty).Trim();
            partner.Address = (fields.Address ?? string.Empty).Trim();
            partner.Note = (fields.Note ?? string.Empty).Trim();
            partner.CardNumber = (fields.Card ?? string.Empty).Trim();
        }
    }
}
