using System;
using System.Collections.Generic;
using System.Linq;
using Warehouse.Business;
using Warehouse.Business.Entities;
using Warehouse.Data;

namespace ValtaTro.Kiosk
{
    /// <summary>
    /// Who is signed in and what the terminal works with: the user who is signing — the one the sales
    /// are attributed to — the terminal's location and its working price group, the business partner the
    /// sales go to, and the partners and payment types to list.
    /// </summary>
    public sealed class KioskContext
    {
        /// <summary>Builds the context with the signed-in user and what the terminal takes.</summary>
        /// <param name="user">The signed-in user.</param>
        /// <param name="location">The terminal's location.</param>
        /// <param name="partner">The terminal's own business partner.</param>
        /// <param name="partners">The business partners to list.</param>
        /// <param name="paymentTypes">The payment types to list.</param>
        /// <param name="currencies">The currencies to list.</param>
        public KioskContext(User user, Location location, Partner partner, System.Collections.Generic.IReadOnlyList<Partner> partners, IReadOnlyList<PaymentType> paymentTypes, IReadOnlyList<Currency> currencies = null)
        {
            User = user;
            Location = location;
            Partner = partner;
            Partners = partners;
            PaymentTypes = paymentTypes;
            Currencies = currencies ?? new List<Currency>();
        }

        /// <summary>The user the kiosk signed in.</summary>
        public User User { get; }

        /// <summary>The location the kiosk sells from.</summary>
        public Location Location { get; }

        /// <summary>The business partner taken when the sale names none — normally the terminal's own.</summary>
        public Partner Partner { get; }

        /// <summary>The business partners the ticket names.</summary>
        public IReadOnlyList<Partner> Partners { get; private set; }

        /// <summary>Reloads the business partners, to take one made since the kiosk signed in.</summary>
        public void ReloadPartners()
            => Partners = LoadPartners();

        /// <summary>The price group the kiosk sells at — the one of its location.</summary>
        public PriceGroup PriceGroup => Location.PriceGroup;

        /// <summary>The payment types that appear.</summary>
        public IReadOnlyList<PaymentType> PaymentTypes { get; }

        /// <summary>The live currencies, the default one first — for taking payments and for change.</summary>
        public IReadOnlyList<Currency> Currencies { get; }

        /// <summary>The store's own currency, the one the till is counted in.</summary>
        public Currency BaseCurrency => PaymentCurrency.Base(Currencies);

        /// <summary>
        /// Picks the location this kiosk sells from out of the ones in the database: the one it was
        /// configured to use if it is there, otherwise the first that has a code — not the base one,
        /// whose code is blank — and failing that the first there is.
        /// </summary>
        /// <param name="locations">All the locations, from the database.</param>
        /// <param name="code">The code this kiosk is configured to sell from, if it is not blank.</param>
        /// <returns>The location the kiosk works from.</returns>
        public static Location PickLocation(IList<Location> locations, string code)
        {
            var coded = locations.FirstOrDefault(l => !string.IsNullOrWhiteSpace(l.Code));

            if (string.IsNullOrWhiteSpace(code))
                return coded ?? locations[0];

            return locations.FirstOrDefault(l => l.Code == code) ?? coded ?? locations[0];
        }

        /// <summary>
        /// The context out of the signed-in user and the database: the user's permissions are loaded,
        /// the location is the first code this terminal is configured with, or else the first location
        /// with a code; the partners are those beyond the terminal's own seeds, the first of them by id
        /// taken as the default; the payment types are those beyond the seeds, or all of them when
        /// there are none beyond.
        /// </summary>
        /// <returns>The context; throws when the database has no locations, customers or payment types.</returns>
        public static KioskContext Load(User user)
        {
            KioskPermissions.Load(user);

            var stationCode = ValtaTro.Sync.StationSettings.Load().EntityCodeOnImortExport ?? string.Empty;
            var code = stationCode
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .FirstOrDefault();

            var locations = Location.GetAll(null, false).ToList();

            if (locations.Count == 0)
                throw new InvalidOperationException(
                    Translator.GetString("The database has no locations: sync with a central or set the terminal up without one."));

            var location = PickLocation(locations, code);
            var seedTypes = KioskMarks.GetLong("seed.paymenttypes", 0);
            var partners = LoadPartners();

            if (partners.Count == 0)
                throw new InvalidOperationException(
                    Translator.GetString("The database has no customers: sync with a central or set the terminal up without one."));

            var partner = partners.OrderBy(p => p.Id).First();
            var all = PaymentType.GetAll().ToList();
            var own = all.Where(t => t.Id > seedTypes).ToList();
            var types = own.Count > 0 ? own : all;

            if (types.Count == 0)
                throw new InvalidOperationException(
                    Translator.GetString("The database has no payment types: sync with a central or set the terminal up without one."));

            return new KioskContext(user, location, partner, partners, types, LiveCurrencies());
        }

        /// <summary>
        /// The customers of the catalog — the business partners the terminal's own seeds left off, read
        /// off the marks the seeding left behind, sorted by name.
        /// </summary>
        static System.Collections.Generic.List<Partner> LoadPartners()
        {
            var seedPartners = KioskMarks.GetLong("seed.partners", 1);

            return Partner.GetAll()
                .Where(p => p.Id > seedPartners)
                .OrderBy(p => p.Name)
                .ToList();
        }

        /// <summary>
        /// The currencies the kiosk takes as payment and works with, the store's own currency first.
        /// </summary>
        static System.Collections.Generic.IReadOnlyList<Currency> LiveCurrencies()
        {
            var all = Warehouse.Business.Entities.Currency.GetAll()
                .Where(c => c != null && c.Deleted == 0)
                .ToList();

            var list = ValtaTro.Sync.StationCurrencies.Keep(all, c => c.Name);
            var baseCurrency = PaymentCurrency.Base(list);

            return list
                .OrderByDescending(c => baseCurrency != null && c.Id == baseCurrency.Id)
                .ThenBy(c => c.Name, System.StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }
    }
}
