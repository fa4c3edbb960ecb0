/*
 * Wire shapes for users, companies, locations, partners and currencies, each copying fields
 * between a local entity and a flat object. Constructors turn local ids into codes or names, and
 * GetUser, GetLocation and ApplyTo write a received shape back onto an entity the caller supplies.
 * The list classes' Load methods wrap every row from GetAll, and the user list first builds one
 * restrictions lookup with AllRestrictions and hands it to each user's constructor. Unlike the
 * other list classes, ImportExportCompanyListSync is only a container and has no loader.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Warehouse.Business;
using Warehouse.Business.Entities;
using Warehouse.Data;

namespace ValtaTro.Sync;

/// <summary>
/// Wire shape of one full user, including the authentication fields, so the user
/// can log in on the terminal. Location, partner and company fields carry codes or
/// names rather than database ids, to be looked up locally.
/// </summary>
public class ImportExportUserSync
{
    public string Code { get; set; }
    public string Name { get; set; }
    /// <summary>
    /// Carries the already encrypted password exactly as stored, so the terminal can check logins
    /// without it ever being decrypted here.
    /// </summary>
    public string Password { get; set; }
    public int UserLevel { get; set; }
    public int DeletedDb { get; set; }
    public string CardNo { get; set; }
    public string Group { get; set; }
    public string LockedLocation { get; set; }
    public string LockedLocationGroup { get; set; }
    public string DefaultPartner { get; set; }
    public string DefaultCompany { get; set; }
    public bool HideItemsPurchasePrice { get; set; }
    public bool HideItemsAvailability { get; set; }
    public bool AllowZeroPrices { get; set; }
    public List<String> Restrictions { get; set; }

    public ImportExportUserSync()
    {
    }

    /// <summary>
    /// Restrictions drop null or empty names and duplicates. An ILookup gives an empty sequence for
    /// an absent key, so a user with no rows in the preloaded lookup ends up with an empty list,
    /// not null.
    /// </summary>
    public ImportExportUserSync(User it, ILookup<long, string> restrictions = null)
    {
        Code = it.Code;
        Name = it.Name;
        Password = it.PasswordEncrypted;
        UserLevel = (int)it.UserLevel;
        DeletedDb = it.DeletedDb;
        CardNo = it.CardNo;
        // Substring(1) drops the first character of the stored group name, so a name "Xabc"
        // travels as "abc", and a null or empty name travels as an empty string.
        Group = string.IsNullOrEmpty(it.GroupName) ? string.Empty : it.GroupName.Substring(1);
        // A zero or negative id sends an empty string. A positive id whose record is not found
        // sends null through the ?. operator, so receivers can see either value. The next three
        // lines follow the same rule.
        LockedLocation = it.LockedLocationId > 0 ? Location.GetById(it.LockedLocationId)?.Code : string.Empty;
        LockedLocationGroup = it.LockedLocationGroupId > 0 ? LocationsGroup.GetById(it.LockedLocationGroupId)?.Name : string.Empty;
        DefaultPartner = it.DefaultPartnerId > 0 ? Partner.GetById(it.DefaultPartnerId)?.Code : string.Empty;
        DefaultCompany = it.DefaultCompanyId > 0 ? CompanyRecord.GetById(it.DefaultCompanyId)?.Code : string.Empty;
        HideItemsPurchasePrice = it.HideItemsPurchasePrice;
        HideItemsAvailability = it.HideItemsAvailability;
        AllowZeroPrices = it.AllowZeroPrices;
        // from the preloaded lookup when given, otherwise queried for this user
        Restrictions = (restrictions != null
            ? restrictions[it.Id]
            : UserRestriction.GetByUser(it.Id).Select(r => r.Name)
        ).Where(n => !string.IsNullOrEmpty(n)).Distinct().ToList();
    }

    /// <summary>
    /// One query across every user's restrictions at once, grouped by user -
    /// rather than one query per user.
    /// </summary>
    public static ILookup<long, string> AllRestrictions()
    {
        // Names are grouped by UserId without filtering. Empty names and duplicates are removed in
        // the constructor, per user.
        return UserRestriction.GetAll().ToLookup(r => r.UserId, r => r.Name);
    }

    /// <summary>
    /// Changes the caller's entity in place and returns that same instance. Only the fields
    /// assigned below are written, so the entity's Group and restrictions keep whatever values it
    /// already had.
    /// </summary>
    public User GetUser(ref User it)
    {
        it.Code = Code;
        it.Name = Name;
        // The single wire Name fills both Name and Name2.
        it.Name2 = Name;
        it.PasswordEncrypted = Password;
        it.UserLevel = (UserAccessLevel)UserLevel;
        it.DeletedDb = DeletedDb;
        it.CardNo = CardNo;
        // An empty code and a code with no local match both give 0. A lock or default naming a
        // record this side does not have is therefore cleared, not kept. The same holds for the
        // next three lines.
        it.LockedLocationId = string.IsNullOrEmpty(LockedLocation) ? 0 : Location.GetByCode(LockedLocation)?.Id ?? 0;
        it.LockedLocationGroupId = string.IsNullOrEmpty(LockedLocationGroup) ? 0 : LocationsGroup.GetByName(LockedLocationGroup)?.Id ?? 0;
        it.DefaultPartnerId = string.IsNullOrEmpty(DefaultPartner) ? 0 : Partner.GetByCode(DefaultPartner)?.Id ?? 0;
        it.DefaultCompanyId = string.IsNullOrEmpty(DefaultCompany) ? 0 : CompanyRecord.GetByCode(DefaultCompany)?.Id ?? 0;
        it.HideItemsPurchasePrice = HideItemsPurchasePrice;
        it.HideItemsAvailability = HideItemsAvailability;
        it.AllowZeroPrices = AllowZeroPrices;
        return it;
    }
}

public class ImportExportUserListSync
{
    /// <summary>
    /// Lower-case names match the wire's field names for the list and its status.
    /// </summary>
    public List<ImportExportUserSync> data { get; set; }
    public string status { get; set; }

    public ImportExportUserListSync()
    {
        data = new List<ImportExportUserSync>();
    }

    /// <summary>
    /// Appends to whatever data already holds, so calling it twice lists every user twice.
    /// </summary>
    public void Load()
    {
        var all = User.GetAll();
        // one query for every user's restrictions together, not one-per-row
        var restrictions = ImportExportUserSync.AllRestrictions();
        foreach (var it in all)
        {
            data.Add(new ImportExportUserSync(it, restrictions));
        }
    }
}

/// <summary>
/// One company register's fiscal identity (name, liable person, city, address,
/// contacts, tax number, Bulstat, notes) as carried over the wire, keyed by
/// <c>Code</c>.
/// </summary>
public class ImportExportCompanySync
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string LiablePerson { get; set; } = string.Empty;
    public string City { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string Telephone { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string TaxNumber { get; set; } = string.Empty;
    public string Bulstat { get; set; } = string.Empty;
    public string Note1 { get; set; } = string.Empty;
    public string Note2 { get; set; } = string.Empty;

    public ImportExportCompanySync()
    {
    }

    public ImportExportCompanySync(CompanyRecord record)
    {
        // Each null entity field becomes an empty string, so this shape never sends null, matching
        // the property initialisers.
        Code = record.Code ?? string.Empty;
        Name = record.Name ?? string.Empty;
        LiablePerson = record.LiablePerson ?? string.Empty;
        City = record.City ?? string.Empty;
        Address = record.Address ?? string.Empty;
        Telephone = record.Telephone ?? string.Empty;
        Email = record.Email ?? string.Empty;
        TaxNumber = record.TaxNumber ?? string.Empty;
        Bulstat = record.Bulstat ?? string.Empty;
        Note1 = record.Note1 ?? string.Empty;
        Note2 = record.Note2 ?? string.Empty;
    }

    /// <summary>
    /// Apply this wire shape onto one local company record - every field, as sent,
    /// including empty ones. The record's id is never touched.
    /// </summary>
    public void ApplyTo(CompanyRecord record)
    {
        record.Code = Code;
        record.Name = Name;
        record.LiablePerson = LiablePerson;
        record.City = City;
        record.Address = Address;
        record.Telephone = Telephone;
        record.Email = Email;
        record.TaxNumber = TaxNumber;
        record.Bulstat = Bulstat;
        record.Note1 = Note1;
        record.Note2 = Note2;
    }
}

public class ImportExportCompanyListSync
{
    /// <summary>
    /// Initialised inline, so a deserialised or new list is never null until something assigns
    /// null.
    /// </summary>
    public List<ImportExportCompanySync> data { get; set; } = new List<ImportExportCompanySync>();
}

/// <summary>
/// Wire shape of a location. The currency travels by name and the enums travel as ints.
/// </summary>
public class ImportExportLocationsSync
{

    public string Code { get; set; }

    public string Name { get; set; }

    public int DeletedDb { get; set; }

    public int PriceGroup { get; set; }

    public int Type { get; set; }

    public string CurrencyName { get; set; }

    public string Group { get; set; }

    public ImportExportLocationsSync()
    {
    }

    public ImportExportLocationsSync(Location loc)
    {
        Code = loc.Code;
        Name = loc.Name;
        DeletedDb = loc.DeletedDb;
        PriceGroup = (int)loc.PriceGroup;
        Type = (int)loc.Type;
        // An id with no currency record sends a null name.
        CurrencyName = Currency.GetById(loc.CurrencyId)?.Name;
        // Uses the same first-character strip as the user's group name.
        Group = string.IsNullOrEmpty(loc.GroupName) ? string.Empty : loc.GroupName.Substring(1);
    }

    /// <summary>
    /// Writes onto the caller's location in place. Group is not written back, and Name fills both
    /// Name and Name2.
    /// </summary>
    public Location GetLocation(ref Location loc)
    {
        loc.Code = Code;
        loc.Name = Name;
        loc.Name2 = Name;
        loc.DeletedDb = DeletedDb;
        loc.PriceGroup = (PriceGroup)PriceGroup;
        loc.Type = (LocationType)Type;
        // Unlike the user's code lookups, an unresolved currency name keeps the location's current
        // CurrencyId instead of resetting it to 0.
        loc.CurrencyId = Currency.GetByName(CurrencyName)?.Id ?? loc.CurrencyId;
        return loc;
    }
}

public class ImportExportLocationsListSync
{
    public List<ImportExportLocationsSync> data { get; set; }

    public string status { get; set; }

    public ImportExportLocationsListSync()
    {
        data = new List<ImportExportLocationsSync>();
    }

    public void Load()
    {
        // Wraps every location, one constructor call each. Each call looks up its currency
        // separately.
        var all = Location.GetAll();
        foreach (var it in all)
        {
            data.Add(new ImportExportLocationsSync(it));
        }
    }
}

/// <summary>
/// A flat property bag for a partner. PriceGroup travels as an int, the same as on locations.
/// </summary>
public class ImportExportPartnerSync
{
    public string Code { get; set; }

    public string Name { get; set; }

    public string Address { get; set; }

    public string Phone { get; set; }

    public int PriceGroup { get; set; }

    public string Email { get; set; }

    public string City { get; set; }

    public string BankName { get; set; }

    public string BankCode { get; set; }

    public string Note { get; set; }

    public string Group { get; set; }

    public string CardNumber { get; set; }
}

public class ImportExportPartnersListSync
{
    public List<ImportExportPartnerSync> data { get; set; }

    public string status { get; set; }
}

/// <summary>
/// Wire shape of one currency.
/// </summary>
public class ImportExportCurrencySync
{
    public string Code { get; set; }

    public string Name { get; set; }

    public string Description { get; set; }

    /// <summary>
    /// Both rates are sent as plain doubles, with no rounding applied here.
    /// </summary>
    public double ExchangeRate { get; set; }

    public double ExchangeRateOut { get; set; }

    public string Symbol { get; set; }

    public string SymbolFormat { get; set; }

    public string UnitName { get; set; }

    public string MinorUnitName { get; set; }

    public string BankNotesAndCoins { get; set; }

    public int MinorUnitDigits { get; set; }

    /// <summary>
    /// Holds the entity's option flags cast to int.
    /// </summary>
    public int Options { get; set; }
}

public class ImportExportCurrencyListSync
{
    public List<ImportExportCurrencySync> data { get; set; }

    public string status { get; set; }

    public ImportExportCurrencyListSync()
    {
        data = new List<ImportExportCurrencySync>();
    }

    /// <summary>
    /// Entity -> wire shape for every currency; `Code` is left empty.
    /// </summary>
    public void LoadCurrencies()
    {
        // Code is never assigned in this loop, so each entry keeps the null default of an
        // uninitialised string property.
        foreach (Currency it in Currency.GetAll())
        {
            data.Add(new ImportExportCurrencySync()
            {
                Name = it.Name,
                Description = it.Description,
                ExchangeRate = it.ExchangeRate,
                ExchangeRateOut = it.ExchangeRateOut,
                Symbol = it.Symbol,
                SymbolFormat = it.SymbolFormat,
                UnitName = it.UnitName,
                MinorUnitName = it.MinorUnitName,
                BankNotesAndCoins = it.BankNotesAndCoins,
                MinorUnitDigits = it.MinorUnitDigits,
                Options = (int)it.Options,
            });
        }
    }
}
