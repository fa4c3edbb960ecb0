using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Warehouse.Business;
using Warehouse.Business.Entities;
using Warehouse.Business.Operations;
using Warehouse.Data;
using Warehouse.Data.Model;
using Warehouse.OperationsMelleNor;
using Warehouse.OperationsMelleNor.Entities.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ValtaTro.Sync
{
    /// <summary>
    /// Implements ISyncApiServiceApp. Apart from constants and helpers, its only fields are three
    /// static ConcurrentDictionary instances, so separate instances of the class share rejection
    /// counts and warning memory, and concurrent calls can update them.
    /// </summary>
    public class MySyncApiServiceApp : ISyncApiServiceApp
    {
        // Fewest new partner codes a station may introduce in one synchronization.
        public const int MaxPartnersCreatedPerSync = 25;

        // Beyond that minimum, one new partner is allowed per this many existing partners.
        public const int ExistingPartnersPerAllowedNew = 20;

        // A new price this many times lower than the current one is not taken.
        private const double FactorPrecioSospechoso = 100.0;

        // Days back that ticket numbers are looked up on when a station checks its tickets.
        internal const int CheckTicketsWindowDays = 8;

        /// <summary>
        /// Times a ticket that arrives short is turned away before it is saved as it comes.
        /// </summary>
        private const int RechazosAntesDeGuardarIgual = 3;

        private const int DiasDeRevisionDeTickets = 3;

        /// <summary>
        /// The kind of repeated ticket number that AsJsonImportOperations found when it decided to
        /// save a document as new anyway. AvisarDeChoqueDeNumeracion picks its log wording from
        /// this value, and OtherDate also serves as the wording of the switch default.
        /// </summary>
        private enum NumberCollision
        {
            OtherDate = 0,
            SameDayOtherCashier = 1,
            SameDayOtherMoment = 2
        }

        /// <summary>
        /// Integer division means the allowance grows only in whole steps. With 300 existing
        /// partners, 300 / 20 = 15, which is below the floor, so the limit is 25. With 1,000
        /// existing partners the quotient is 50, which beats the floor and becomes the limit.
        /// </summary>
        public static int PartnerUploadLimit(int existingPartnerCount)
        {
            return Math.Max(MaxPartnersCreatedPerSync, existingPartnerCount / ExistingPartnersPerAllowedNew);
        }

        public static List<string> NewPartnerCodes(
            IEnumerable<string> incomingCodes,
            ISet<string> knownCodes,
            ISet<string> deletedCodes)
        {
            // A null source is treated as empty. A code is kept when it is not blank and is in
            // neither set. The set lookups use whatever comparer the caller built the sets with,
            // while Distinct uses the default case-sensitive string comparison. Example: incoming
            // "A", "A", "B", " " with known {"B"} and nothing in the second set gives ["A"].
            return (incomingCodes ?? Enumerable.Empty<string>())
                .Where(code => !string.IsNullOrWhiteSpace(code) && !knownCodes.Contains(code) && !deletedCodes.Contains(code))
                .Distinct()
                .ToList();
        }

        public static bool IsBulkPartnerUpload(int newCodeCount, int existingPartnerCount = 0)
        {
            // True only when the count is strictly above the limit. With 100 existing partners the
            // limit is 25, so 25 new codes are accepted and 26 count as a bulk upload. The default
            // of 0 existing partners leaves just the floor of 25.
            return newCodeCount > PartnerUploadLimit(existingPartnerCount);
        }

        /// <summary>
        /// Manage import/export companyJSON.
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        public string AsJsonImportExportCompany(string query, bool returnDiff = true)
        {
            try
            {
                // A blank query, and a document whose body or data list deserializes to null, both
                // end up as an empty list. The import branch below then writes nothing for them.
                List<ImportExportCompanySync> exportsTarget = !string.IsNullOrWhiteSpace(query) ? JsonConvert.DeserializeObject<ImportExportCompanyListSync>(query)?.data ?? new List<ImportExportCompanySync>() : new List<ImportExportCompanySync>();

                // With returnDiff false the call is an import. Only the first entry of the list is
                // used and any others are ignored. The answer is an empty string whether or not a
                // company was written.
                if (!returnDiff)
                {
                    var importCompany = exportsTarget.FirstOrDefault();

                    // An entry with a blank name is skipped entirely, and the stored company stays
                    // as it was.
                    if (importCompany != null && !string.IsNullOrWhiteSpace(importCompany.Name))
                    {
                        // The stored default company is updated in place. A new record is built
                        // only when no default exists yet.
                        CompanyRecord company = CompanyRecord.GetDefault() ?? new CompanyRecord();

                        importCompany.ApplyTo(company);
                        // The record is marked as default before the commit, so that GetDefault
                        // finds it on the next read, including the read just below.
                        company.IsDefault = true;
                        company.CommitChanges();

                        // CurrentCompany is refreshed from a fresh read after the commit rather
                        // than set to the local object, so it holds what the store now returns.
                        BusinessDomain.CurrentCompany = CompanyRecord.GetDefault();
                    }

                    return string.Empty;
                }
                else
                {
                    // Export ignores the incoming list entirely. The reply carries the default
                    // company alone, or an empty data list when there is none.
                    var defaultCompany = CompanyRecord.GetDefault();
                    ImportExportCompanyListSync exportObject = new ImportExportCompanyListSync();

                    if (defaultCompany != null)
                        exportObject.data.Add(new ImportExportCompanySync(defaultCompany));

                    return JsonConvert.SerializeObject(exportObject);
                }
            }
            catch (Exception ex)
            {
                // The exception is logged as important and rethrown unchanged, so the caller still
                // receives the original failure.
                ErrorHandling.LogException(ex, ErrorSeverity.Important);
                throw;
            }
        }

        /// <summary>
        /// Application locations.
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        public string AsJsonImportExportLocations(string query, bool returnDiff = true)
        {
            try
            {
                // A blank query is rejected by throwing; the catch below prints that exception and
                // rethrows it like any other.
                if (!string.IsNullOrWhiteSpace(query))
                {
                    // Every location is read once, before the loop. Incoming rows are matched
                    // against this snapshot, not against rows created later in the same loop.
                    LazyListModel<Location> exportObjects = Location.GetAll();
                    // The incoming data list falls back to an empty list when absent. A document
                    // with no data therefore imports nothing and exports every location whose Id
                    // is above 1.
                    List<ImportExportLocationsSync> exportsTarget = JsonConvert.DeserializeObject<ImportExportLocationsListSync>(query).data ?? new List<ImportExportLocationsSync>();

                    // All writes of the loop share one ChunkedDbTransaction. Tick is called once
                    // per incoming row and Complete only after the last row, so an exception on
                    // any row, such as the missing-currency one below, leaves Complete uncalled.
                    using (var txLocation = new ChunkedDbTransaction(BusinessDomain.DataAccessProvider))
                    {
                        foreach (var importObj in exportsTarget)
                        {
                            txLocation.Tick();
                            // Codes are compared with the invariant culture ignoring case, so "ab"
                            // in the document updates a stored "AB" instead of creating a second
                            // location.
                            Location objectData = exportObjects.FirstOrDefault(existing => existing.Code.Equals(importObj.Code, StringComparison.InvariantCultureIgnoreCase));

                            if (objectData != null)
                            {
                                // The currency check applies only to locations that already exist.
                                // A new location is created whatever its currency name, while an
                                // existing one with an empty name stops the whole import with an
                                // exception.
                                if (string.IsNullOrEmpty(importObj.CurrencyName))
                                {
                                    throw new Exception(Translator.GetString("Currency is empty: ") + importObj.Name);
                                }

                                // GetLocation receives the stored object by reference and fills it
                                // from the incoming row. The group is set after it, so the
                                // assignment on the next line is the one kept.
                                importObj.GetLocation(ref objectData);
                                // A blank group files the location under group 1 and prints a
                                // console line. Otherwise the '|'-separated path is resolved
                                // segment by segment, and the group of the last segment is used.
                                objectData.GroupId = string.IsNullOrEmpty(importObj.Group) ? WithoutGroup("ubicación", importObj.Name, 1) : GetOrCreateLocationsGroup(importObj.Group).Id;
                                objectData.CommitChanges();
                            }
                            else
                            {
                                // New locations go through the same GetLocation copy and the same
                                // group rule as existing ones, then are committed as new rows.
                                Location newData = new Location();

                                importObj.GetLocation(ref newData);
                                newData.GroupId = string.IsNullOrEmpty(importObj.Group) ? WithoutGroup("ubicación", importObj.Name, 1) : GetOrCreateLocationsGroup(importObj.Group).Id;
                                newData.CommitChanges();
                            }
                        }

                        txLocation.Complete();
                    }

                    // In import-only mode nothing is exported, and the empty string is the whole
                    // answer.
                    if (!returnDiff)
                    {
                        return string.Empty;
                    }

                    // The list is reloaded after the transaction so that locations created above
                    // also appear in the export.
                    exportObjects = Location.GetAll();
                    ImportExportLocationsListSync exportObject = new ImportExportLocationsListSync()
                    {
                        data = new List<ImportExportLocationsSync>()
                    };

                    foreach (Location obj in exportObjects)
                    {
                        var objectTarget = exportsTarget.FirstOrDefault(existing => existing.Code.Equals(obj.Code, StringComparison.InvariantCultureIgnoreCase));

                        // A location goes back only when its Id is above 1 and its code is not in
                        // the incoming document, so the sender receives just what it did not send.
                        // Example: stored codes A (Id 1), B and C with incoming B returns only C.
                        if (obj.Id > 1 && objectTarget == null)
                        {
                            exportObject.data.Add(new ImportExportLocationsSync(obj));
                        }
                    }

                    // The status field is set only on success; failures leave through the
                    // exception instead.
                    exportObject.status = "ok";

                    return JObject.FromObject(exportObject).ToString();
                }
                else
                {
                    throw new Exception("Query is empty or null");
                }

            }
            catch (Exception ex)
            {
                // SqlErrorText.Describe prints the error and the raw query is printed after it.
                // The exception is then rethrown unchanged.
                Console.WriteLine(SqlErrorText.Describe(ex));
                Console.WriteLine(query);
                throw;
            }
        }

        /// <summary>
        /// Application users.
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        public string AsJsonImportExportUsers(string query, bool returnDiff = true)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(query))
                {
                    // Users are read once, and incoming rows are matched against this snapshot by
                    // code, ignoring case with the invariant culture.
                    LazyListModel<User> exportObjects = User.GetAll();

                    List<ImportExportUserSync> exportsTarget = JsonConvert.DeserializeObject<ImportExportUserListSync>(query).data ?? new List<ImportExportUserSync>();

                    /* The restrictions the station sends travel with each user. */
                    using (var txUser = new ChunkedDbTransaction(BusinessDomain.DataAccessProvider))
                    {
                        foreach (var importObj in exportsTarget)
                        {
                            // One Tick per incoming row. Complete is reached only after every row
                            // has been written and its restrictions replaced.
                            txUser.Tick();
                            User objectData = exportObjects.FirstOrDefault(existing => existing.Code.Equals(importObj.Code, StringComparison.InvariantCultureIgnoreCase));

                            if (objectData != null)
                            {
                                // GetUser fills the stored user from the row. The group set on the
                                // next line overrides whatever GetUser set for it.
                                importObj.GetUser(ref objectData);
                                objectData.GroupId = string.IsNullOrEmpty(importObj.Group) ? WithoutGroup("usuario", importObj.Name, 1) : GetOrCreateUsersGroup(importObj.Group).Id;
                                objectData.CommitChanges();
                                // The user is committed before ApplyRestrictions is called,
                                // because that helper does nothing for a user whose Id is not yet
                                // positive.
                                ApplyRestrictions(objectData, importObj.Restrictions);
                            }
                            else
                            {
                                User newObjectData = new User();

                                // New users follow the same order: fill from the row, set the
                                // group, commit to obtain an Id, then replace the restrictions.
                                importObj.GetUser(ref newObjectData);
                                newObjectData.GroupId = string.IsNullOrEmpty(importObj.Group) ? WithoutGroup("usuario", importObj.Name, 1) : GetOrCreateUsersGroup(importObj.Group).Id;
                                newObjectData.CommitChanges();
                                ApplyRestrictions(newObjectData, importObj.Restrictions);
                            }
                        }

                        txUser.Complete();
                    }

                    if (!returnDiff)
                    {
                        return string.Empty;
                    }

                    // Reloaded after the transaction so that users created above are part of the
                    // reply.
                    exportObjects = User.GetAll();
                    // The full list of restrictions is read once and handed to every exported
                    // user, rather than queried for each row.
                    var allRestrictions = ImportExportUserSync.AllRestrictions();
                    ImportExportUserListSync exportObject = new ImportExportUserListSync()
                    {
                        data = new List<ImportExportUserSync>()
                    };

                    foreach (User obj in exportObjects)
                    {
                        var objectTarget = exportsTarget.FirstOrDefault(existing => existing.Code.Equals(obj.Code, StringComparison.InvariantCultureIgnoreCase));

                        // Same rule as for locations: Id above 1 and a code the document did not
                        // carry, compared ignoring case.
                        if (obj.Id > 1 && objectTarget == null)
                        {
                            exportObject.data.Add(new ImportExportUserSync(obj, allRestrictions));
                        }
                    }

                    exportObject.status = "ok";

                    return JObject.FromObject(exportObject).ToString();
                }
                else
                {
                    throw new Exception("Query is empty or null");
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine(SqlErrorText.Describe(ex));
                Console.WriteLine(query);
                throw;
            }
        }

        /// <summary>
        /// A row that brings no group is filed under the default group, and this is
        /// written to the console.
        /// </summary>
        private static long WithoutGroup(string what, string name, long defaultGroupId)
        {
            Console.WriteLine($"[sync] {what} sin grupo: {name} -> grupo predeterminado ({defaultGroupId})");
            // Returns the id it was given, so callers can use it inline as the value of a
            // conditional expression. Every caller in this class passes 1.
            return defaultGroupId;
        }

        /// <summary>
        /// Group of an imported item: the one its category path names, or group 1
        /// when it brings none, counting those and keeping up to five names.
        /// </summary>
        private long GroupIdFor(string category, string itemName, ref int ungrouped, List<string> ungroupedSample)
        {
            if (!string.IsNullOrEmpty(category))
                return GetOrCreateItemsGroup(category).Id;

            // ungrouped is passed by reference, so the caller's running count for the whole import
            // goes up. The sample list stops growing at five names and stores "?" for a null name.
            ungrouped++;
            if (ungroupedSample.Count < 5)
                ungroupedSample.Add(itemName ?? "?");

            return 1;
        }

        /// <summary>
        /// Manage import/export partnersJSON.
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        public string AsJsonImportExportPartners(string query, bool returnDiff = true, long sinceTicks = -1, bool trustedSource = false)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(query))
                {
                    // Only partners returned by the plain GetAll are candidates for update.
                    LazyListModel<Partner> exportObjects = Partner.GetAll();
                    // Duplicate codes keep their first partner. The dictionary uses the default
                    // comparer, so the lookups below are case-sensitive, unlike the export match
                    // further down.
                    var existingByCode = exportObjects.GroupBy(g => g.Code).ToDictionary(g => g.Key, g => g.First());

                    // Every partner the station knows, including the ones deleted
                    // here: a code that is not among them and not in the file is new.
                    var knownPartners = Partner.GetAll(int.MinValue);
                    // The set takes every non-blank code from the wider query, not only deleted
                    // ones. NewPartnerCodes and the skip rule below only need to know whether a
                    // code is known there at all.
                    var deletedCodes = new HashSet<string>(knownPartners.Select(p => p.Code).Where(c => !string.IsNullOrWhiteSpace(c)));

                    List<ImportExportPartnerSync> exportsTarget = JsonConvert.DeserializeObject<ImportExportPartnersListSync>(query).data ?? new List<ImportExportPartnerSync>();

                    // New codes are counted once, from the whole document and before any write.
                    // Null codes among the dictionary keys are dropped before the known set is
                    // built.
                    var newCodes = NewPartnerCodes(exportsTarget.Select(p => p.Code), new HashSet<string>(existingByCode.Keys.Where(c => c != null)), deletedCodes);
                    // The limit scales with the partners already stored. It decides nothing by
                    // itself here and appears only in the refusal log below.
                    int uploadLimit = PartnerUploadLimit(exportObjects.Count);

                    /* A JSON full of codes the station does not know is a list that
                     * has been shared wrongly: those codes are not introduced. Known
                     * partners are still updated. */
                    bool importNewPartners = trustedSource || !IsBulkPartnerUpload(newCodes.Count, exportObjects.Count);

                    // Counts the partners actually created in this call, for the log written after
                    // the transaction.
                    int createdHere = 0;

                    using (var txPartners = new ChunkedDbTransaction(BusinessDomain.DataAccessProvider))
                    {
                        foreach (var importObj in exportsTarget)
                        {
                            txPartners.Tick();
                            // Rows without a code are skipped before any lookup.
                            if (string.IsNullOrWhiteSpace(importObj.Code))
                                continue;

                            Partner objectData = existingByCode.TryGetValue(importObj.Code, out var existing) ? existing : null;

                            // A code with no active partner is skipped in two cases: when the
                            // wider query knows it, so a partner removed here is not brought back
                            // by a station, and when new partners are refused for this document.
                            if (objectData == null && (deletedCodes.Contains(importObj.Code) || !importNewPartners))
                                continue;

                            if (objectData != null)
                            {
                                Console.WriteLine("Updating existing item with code: " + importObj.Code);

                                // Both Name and Name2 take the incoming Name, because the row
                                // carries no separate second name.
                                objectData.Name = importObj.Name;
                                objectData.Name2 = importObj.Name;
                                objectData.Note = importObj.Note;
                                objectData.Address = importObj.Address;
                                objectData.City = importObj.City;
                                objectData.Telephone = importObj.Phone;
                                objectData.Email = importObj.Email;
                                objectData.BankName = importObj.BankName;
                                objectData.BankCode = importObj.BankCode;
                                objectData.PriceGroup = (PriceGroup)importObj.PriceGroup;
                                objectData.CardNumber = importObj.CardNumber;
                                // A blank group means group 1 plus a console line; otherwise the
                                // group of the last segment of the '|' path is used.
                                objectData.GroupId = string.IsNullOrEmpty(importObj.Group) ? WithoutGroup("socio", importObj.Name, 1) : GetOrCreatePartnersGroup(importObj.Group).Id;

                                // CommitChanges is called with false here, unlike the
                                // parameterless call used when a partner is created.
                                objectData.CommitChanges(false);
                            }
                            else
                            {
                                Partner newObjectData = new Partner()
                                {
                                    Code = importObj.Code,
                                    Name = importObj.Name,
                                    Name2 = importObj.Name,
                                    Note = importObj.Note,
                                    Address = importObj.Address,
                                    City = importObj.City,
                                    Telephone = importObj.Phone,
                                    Email = importObj.Email,
                                    BankName = importObj.BankName,
                                    BankCode = importObj.BankCode,
                                    PriceGroup = (PriceGroup)importObj.PriceGroup,
                                    CardNumber = importObj.CardNumber,
                                    GroupId = string.IsNullOrEmpty(importObj.Group) ? WithoutGroup("socio", importObj.Name, 1) : GetOrCreatePartnersGroup(importObj.Group).Id
                                };

                                newObjectData.CommitChanges();
                                // Only successful creations are counted, and the count decides
                                // which log entry is written.
                                createdHere++;
                            }
                        }

                        txPartners.Complete();
                    }

                    // At most one of two entries is written, both under user id 1. One records a
                    // refusal with the number of new codes, the limit and up to five sample codes.
                    // The other records partners actually created, with samples. Example: 40 new
                    // codes with 200 partners stored exceed the limit of 25 and produce the
                    // refusal entry.
                    if (!importNewPartners)
                        ApplicationLogEntry.AddNew(
                            "Sync: bulk partner upload refused",
                            1,
                            "partners=" + newCodes.Count.ToString(CultureInfo.InvariantCulture)
                            + "; limit=" + uploadLimit.ToString(CultureInfo.InvariantCulture)
                            + "; samples: " + string.Join(" | ", newCodes.Take(5)));
                    else if (createdHere > 0)
                        ApplicationLogEntry.AddNew(
                            "Sync: partners created from a station",
                            1,
                            "partners=" + createdHere.ToString(CultureInfo.InvariantCulture)
                            + "; samples: " + string.Join(" | ", newCodes.Take(5)));

                    if (!returnDiff)
                    {
                        return string.Empty;
                    }

                    // The export reads partners from sinceTicks onward when that value is zero or
                    // more, taken as DateTime ticks; otherwise it reads from ten days before now.
                    // A sinceTicks of 0 is the earliest DateTime, so every partner the query
                    // returns is considered.
                    exportObjects = Partner.GetAllByUserRealTime(sinceTicks >= 0 ? new DateTime(sinceTicks) : DateTime.Now.AddDays(-10));
                    ImportExportPartnersListSync exportObject = new ImportExportPartnersListSync()
                    {
                        data = new List<ImportExportPartnerSync>()
                    };

                    foreach (Partner obj in exportObjects)
                    {
                        // Partners without a code are left out of the export.
                        if (string.IsNullOrWhiteSpace(obj.Code)) continue;
                        // string.Equals with the invariant culture ignoring case also tolerates
                        // null codes among the incoming rows.
                        var objectTarget = exportsTarget.FirstOrDefault(existing => string.Equals(existing.Code, obj.Code, StringComparison.InvariantCultureIgnoreCase));

                        // Id above 1 and not sent by the caller, as in the other exports.
                        if (obj.Id > 1 && objectTarget == null)
                        {
                            // The export sends GroupName as the group and leaves Name2 out, which
                            // matches the import above, where Name2 is set from Name.
                            exportObject.data.Add(new ImportExportPartnerSync()
                            {
                                Code = obj.Code,
                                Name = obj.Name,
                                Note = obj.Note,
                                Address = obj.Address,
                                City = obj.City,
                                Phone = obj.Telephone,
                                Email = obj.Email,
                                BankName = obj.BankName,
                                BankCode = obj.BankCode,
                                PriceGroup = (int)obj.PriceGroup,
                                Group = obj.GroupName,
                                CardNumber = obj.CardNumber
                            });
                        }
                    }

                    exportObject.status = "ok";

                    return JObject.FromObject(exportObject).ToString();
                }
                else
                {
                    throw new Exception("Query is empty or null");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(SqlErrorText.Describe(ex));
                Console.WriteLine(query);
                throw;
            }

        }

        /// <summary>
        /// Manage import/export currencyJSON.
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        public string AsJsonImportExportCurrencies(string query, bool returnDiff = true)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(query))
                {
                    // Currencies are keyed by Name here, not by a code, and compared ignoring case
                    // with the invariant culture.
                    LazyListModel<Currency> currencyData = Currency.GetAll();

                    List<ImportExportCurrencySync> importCurrencyData = JsonConvert.DeserializeObject<ImportExportCurrencyListSync>(query).data ?? new List<ImportExportCurrencySync>();

                    using (var txCurrency = new ChunkedDbTransaction(BusinessDomain.DataAccessProvider))
                    {
                        foreach (var importCurrency in importCurrencyData)
                        {
                            txCurrency.Tick();
                            Currency currency = currencyData.FirstOrDefault(existing => existing.Name.Equals(importCurrency.Name, StringComparison.InvariantCultureIgnoreCase));

                            if (currency != null)
                            {
                                Console.WriteLine("Updating existing item with code: " + importCurrency.Name);
                                // Reassigning the name can change only its letter case, because
                                // the match already ignored case.
                                currency.Name = importCurrency.Name;
                                currency.Description = importCurrency.Description;
                                currency.ExchangeRate = importCurrency.ExchangeRate;
                                currency.ExchangeRateOut = importCurrency.ExchangeRateOut;
                                currency.Symbol = importCurrency.Symbol;
                                currency.SymbolFormat = importCurrency.SymbolFormat;
                                currency.UnitName = importCurrency.UnitName;
                                currency.MinorUnitName = importCurrency.MinorUnitName;
                                currency.BankNotesAndCoins = importCurrency.BankNotesAndCoins;
                                currency.MinorUnitDigits = importCurrency.MinorUnitDigits;
                                // Options travels as an int and is cast straight to
                                // CurrencyOption.
                                currency.Options = (CurrencyOption)importCurrency.Options;
                            
                                currency.CommitChanges();
                            }
                            else
                            {
                                // New currencies are built and committed in a single expression;
                                // no reference to them is kept, because the export rereads the
                                // list.
                                new Currency()
                                {
                                    Name = importCurrency.Name,
                                    Description = importCurrency.Description,
                                    ExchangeRate = importCurrency.ExchangeRate,
                                    ExchangeRateOut = importCurrency.ExchangeRateOut,
                                    Symbol = importCurrency.Symbol,
                                    SymbolFormat = importCurrency.SymbolFormat,
                                    UnitName = importCurrency.UnitName,
                                    MinorUnitName = importCurrency.MinorUnitName,
                                    BankNotesAndCoins = importCurrency.BankNotesAndCoins,
                                    MinorUnitDigits = importCurrency.MinorUnitDigits,
                                    Options = (CurrencyOption)importCurrency.Options     
                                }.CommitChanges();
                            }
                        }

                        txCurrency.Complete();
                    }

                    if (!returnDiff)
                    {
                        return string.Empty;
                    }

                    // Reloaded after the transaction so that currencies created above are
                    // included.
                    currencyData = Currency.GetAll();
                    ImportExportCurrencyListSync exportObject = new ImportExportCurrencyListSync()
                    {
                        data = new List<ImportExportCurrencySync>()
                    };

                    foreach (Currency currency in currencyData)
                    {
                        var currencyTarget = importCurrencyData.FirstOrDefault(existing => existing.Name.Equals(currency.Name, StringComparison.InvariantCultureIgnoreCase));

                        // Unlike the location, user and partner exports, no Id filter applies
                        // here: every currency whose name the document did not carry goes back.
                        if (currencyTarget == null)
                        {
                            exportObject.data.Add(new ImportExportCurrencySync()
                            {
                                Name = currency.Name,
                                Description = currency.Description,
                                ExchangeRate = currency.ExchangeRate,
                                ExchangeRateOut = currency.ExchangeRateOut,
                                Symbol = currency.Symbol,
                                SymbolFormat = currency.SymbolFormat,
                                UnitName = currency.UnitName,
                                MinorUnitName = currency.MinorUnitName,
                                BankNotesAndCoins = currency.BankNotesAndCoins,
                                MinorUnitDigits = currency.MinorUnitDigits,
                                Options = (int)currency.Options
                            });
                        }
                    }

                    exportObject.status = "ok";

                    return JObject.FromObject(exportObject).ToString();
                }
                else
                {
                    throw new Exception("Query is empty or null");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(SqlErrorText.Describe(ex));
                Console.WriteLine(query);
                throw;
            }
        }

        /// <summary>
        /// Manage import/export paymentsTypesJSON.
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        public string AsJsonImportExportPaymentsTypes(string query, bool returnDiff = true)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(query))
                {
                    // Payment types are matched by Name, ignoring case with the invariant culture.
                    LazyListModel<PaymentType> paymentTypeData = PaymentType.GetAll();

                    List<ImportExportPaymentsTypesSync> importPaymentsTypesData = JsonConvert.DeserializeObject<ImportExportPaymentsTypesListSync>(query).data ?? new List<ImportExportPaymentsTypesSync>();
                    using (var txPaymentsTypes = new ChunkedDbTransaction(BusinessDomain.DataAccessProvider))
                    {
                        foreach (var importPaymentsTypes in importPaymentsTypesData)
                        {
                            txPaymentsTypes.Tick();
                            PaymentType paymentsType = paymentTypeData.FirstOrDefault(existing => existing.Name.Equals(importPaymentsTypes.Name, StringComparison.InvariantCultureIgnoreCase));

                            if (paymentsType != null)
                            {
                                Console.WriteLine("Updating existing item with code: " + importPaymentsTypes.Name);
                                paymentsType.Name = importPaymentsTypes.Name;
                                // The incoming PaymentMethod integer is cast to BasePaymentType;
                                // the export below turns the base type back into that integer.
                                paymentsType.BaseType = (BasePaymentType)importPaymentsTypes.PaymentMethod;
                                paymentsType.CommitChanges();
                            }
                            else
                            {
                                new PaymentType()
                                {
                                    Name = importPaymentsTypes.Name,
                                    BaseType = (BasePaymentType)importPaymentsTypes.PaymentMethod
                                }.CommitChanges();
                            }
                        }

                        txPaymentsTypes.Complete();
                    }

                    if (!returnDiff)
                    {
                        return string.Empty;
                    }

                    // Reloaded after the transaction so that payment types created above are
                    // included.
                    paymentTypeData = PaymentType.GetAll();
                    ImportExportPaymentsTypesListSync exportObject = new ImportExportPaymentsTypesListSync()
                    {
                        data = new List<ImportExportPaymentsTypesSync>()
                    };

                    foreach (PaymentType paymentsType in paymentTypeData)
                    {
                        var paymentsTypeTarget = importPaymentsTypesData.FirstOrDefault(existing => existing.Name.Equals(paymentsType.Name, StringComparison.InvariantCultureIgnoreCase));

                        // Every payment type whose name the document did not carry goes back, with
                        // no Id filter.
                        if (paymentsTypeTarget == null)
                        {
                            exportObject.data.Add(new ImportExportPaymentsTypesSync()
                            {
                                Name = paymentsType.Name,
                                PaymentMethod = (int)paymentsType.BaseType
                            });
                        }
                    }

                    exportObject.status = "ok";

                    return JObject.FromObject(exportObject).ToString();
                }
                else
                {
                    throw new Exception("Query is empty or null");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(SqlErrorText.Describe(ex));
                Console.WriteLine(query);
                throw;
            }
        }

        /// <summary>
        /// Label templates: imported ones are created or updated by name, and the
        /// templates of the first label source are exported.
        /// </summary>
        public string AsJsonImportExportLabelTemplates(string query, bool returnDiff = true)
        {
            try
            {
                // The blank-query check throws inside the try, so it is printed and rethrown like
                // any other failure.
                if (string.IsNullOrWhiteSpace(query))
                    throw new Exception("Query is empty or null");

                var imported = JsonConvert.DeserializeObject<ImportExportLabelTemplateListSync>(query).data ?? new List<ImportExportLabelTemplateSync>();
                using (var tx = new ChunkedDbTransaction(BusinessDomain.DataAccessProvider))
                {
                    foreach (var template in imported)
                    {
                        tx.Tick();
                        // Templates are matched by name through GetByName. An existing template
                        // keeps its Source and takes the incoming size, definition and active
                        // flag.
                        var existing = Warehouse.Business.Labels.LabelTemplate.GetByName(template.Name);
                        if (existing != null)
                        {
                            existing.Width = template.Width;
                            existing.Height = template.Height;
                            existing.Definition = template.Definition;
                            existing.IsActive = template.IsActive;
                            existing.CommitChanges();
                        }
                        else
                        {
                            // Templates created here are given the LabelInfo source, which is also
                            // the only source the export below returns.
                            new Warehouse.Business.Labels.LabelTemplate()
                            {
                                Name = template.Name,
                                Source = Warehouse.Business.Labels.LabelSource.LabelInfo,
                                Width = template.Width,
                                Height = template.Height,
                                Definition = template.Definition,
                                IsActive = template.IsActive
                            }.CommitChanges();
                        }
                    }
                    tx.Complete();
                }

                if (!returnDiff)
                    return string.Empty;

                // GetAll is called with true; only the Source filter that follows shapes the
                // reply.
                var all = Warehouse.Business.Labels.LabelTemplate.GetAll(true);
                // Unlike the other exports, this is not a difference. Every LabelInfo template is
                // returned, including the ones the document has just sent.
                var exported = all.Where(t => t.Source == Warehouse.Business.Labels.LabelSource.LabelInfo)
                    .Select(t => new ImportExportLabelTemplateSync()
                    {
                        Name = t.Name,
                        Width = t.Width,
                        Height = t.Height,
                        Definition = t.Definition,
                        IsActive = t.IsActive
                    }).ToList();

                ImportExportLabelTemplateListSync exportObject = new ImportExportLabelTemplateListSync() { data = exported, status = "ok" };
                return JObject.FromObject(exportObject).ToString();
            }
            catch (Exception ex)
            {
                Console.WriteLine(SqlErrorText.Describe(ex));
                Console.WriteLine(query);
                throw;
            }
        }

        /// <summary>
        /// Manage import/export itemJSON.
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        public string AsJsonImportExportItems(string query, bool returnDiff = true)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(query))
                {
                    // Presentations and parents are loaded with the items, so that IsPresentation
                    // and Parent can be read during the export.
                    LazyListModel<Item> exportObjects = Item.GetAll(null, pagingEnabled: false, beginEditEnabled: false, showPresentations: true, showParent: true);
                    // Keyed by code with the default case-sensitive comparer; duplicate codes keep
                    // their first item.
                    var existingItems = exportObjects.GroupBy(g => g.Code).ToDictionary(g => g.Key, g => g.First());

                    // The whole document is kept, not just its data, because its groups and
                    // allGroups lists are read as well.
                    var importExport = JsonConvert.DeserializeObject<ImportExportItemListSync>(query);
                    List<ImportExportItemSync> exportsTarget = importExport.data ?? new List<ImportExportItemSync>();

                    /* The group sheets that are synchronized with this terminal. */
                    var syncedGroups = new HashSet<string>(
                        (importExport.groups ?? new List<string>()).Where(g => !string.IsNullOrWhiteSpace(g)),
                        StringComparer.CurrentCultureIgnoreCase);
                    /* The terminal's own listing is used only when no sheets are given. */
                    if (!returnDiff && syncedGroups.Count == 0)
                    {
                        // Only in import mode, and only when the document named no sheets, do the
                        // station's own StationCatalog.GroupNames supply the filter. In diff mode
                        // an empty groups list means no filtering at all.
                        foreach (var name in StationCatalog.GroupNames())
                            syncedGroups.Add(name);
                    }

                    /* Items whose incoming prices were not taken, and items without
                     * a group, counted with a few samples for the log. */
                    int preciosConservados = 0;
                    List<string> preciosConservadosEjemplos = new List<string>();
                    int sinGrupo = 0;
                    List<string> sinGrupoEjemplos = new List<string>();

                    // All item writes share one chunked transaction, and presentation linking and
                    // group creation happen inside it too.
                    using (var txItems = new ChunkedDbTransaction(BusinessDomain.DataAccessProvider))
                    {
                        foreach (var importObj in exportsTarget)
                        {
                            // The sheet filter compares only the last segment of the row's
                            // category path, through HojaDeGrupo, against the set, ignoring case
                            // with the current culture.
                            txItems.Tick();
                            /* An item of a sheet this terminal does not sync is left untouched. */
                            if (!returnDiff && syncedGroups.Count > 0
                                && !syncedGroups.Contains(HojaDeGrupo(importObj.Category)))
                                continue;

                            // The lookup needs the exact code, with the same letter case.
                            Item objectData = existingItems.TryGetValue(importObj.Code, out var existingItem) ? existingItem : null;

                            if (objectData != null)
                            {
                                Console.WriteLine("Updating existing item with code: " + importObj.Code);
                                // CopiarLoQueNoEsNombre runs first. Every assignment after it
                                // overrides whatever it set for the same field: the names in
                                // import mode, the prices, the group and the VAT group.
                                NombreDeMercancia.CopiarLoQueNoEsNombre(objectData, importObj);

                                /* The names are taken over as they come only when no
                                 * difference is returned. */
                                if (!returnDiff)
                                {
                                    // In diff mode the stored names are not touched here.
                                    objectData.Name = importObj.Name;
                                    objectData.Name2 = importObj.Name2;
                                }

                                /* A price that is zero or far lower than the current one
                                 * is not taken; the current one is kept and logged. */
                                var preciosNoConservados = new List<string>();
                                // Each price goes through PrecioAceptado with a label that names
                                // it in the log. Rejected prices are collected for this item only.
                                objectData.RetailPrice = PrecioAceptado(objectData.RetailPrice, importObj.Price, "menor", preciosNoConservados);
                                objectData.WholesalePrice = PrecioAceptado(objectData.WholesalePrice, importObj.PriceWP, "mayoreo", preciosNoConservados);
                                objectData.PriceGroup1 = PrecioAceptado(objectData.PriceGroup1, importObj.Price1, "grupo 1", preciosNoConservados);
                                objectData.PriceGroup2 = PrecioAceptado(objectData.PriceGroup2, importObj.Price2, "grupo 2", preciosNoConservados);
                                objectData.PriceGroup3 = PrecioAceptado(objectData.PriceGroup3, importObj.Price3, "grupo 3", preciosNoConservados);
                                objectData.PriceGroup4 = PrecioAceptado(objectData.PriceGroup4, importObj.Price4, "grupo 4", preciosNoConservados);
                                objectData.PriceGroup5 = PrecioAceptado(objectData.PriceGroup5, importObj.Price5, "grupo 5", preciosNoConservados);
                                objectData.PriceGroup6 = PrecioAceptado(objectData.PriceGroup6, importObj.Price6, "grupo 6", preciosNoConservados);
                                objectData.PriceGroup7 = PrecioAceptado(objectData.PriceGroup7, importObj.Price7, "grupo 7", preciosNoConservados);
                                objectData.PriceGroup8 = PrecioAceptado(objectData.PriceGroup8, importObj.Price8, "grupo 8", preciosNoConservados);
                                // The group is taken from the category path, or group 1 when there
                                // is none, and the count of ungrouped items for the whole import
                                // goes up.
                                objectData.GroupId = GroupIdFor(importObj.Category, importObj.Name, ref sinGrupo, sinGrupoEjemplos);
                                // AplicarGrupoDeIva returns at once in diff mode, so VAT groups
                                // change only in import mode.
                                AplicarGrupoDeIva(objectData, importObj, returnDiff);

                                // An item is counted once however many of its prices were kept,
                                // and only the first five items are described.
                                if (preciosNoConservados.Count > 0)
                                {
                                    preciosConservados++;
                                    if (preciosConservadosEjemplos.Count < 5)
                                        preciosConservadosEjemplos.Add(importObj.Code + " (" + (importObj.Name ?? "?") + "): " + string.Join(", ", preciosNoConservados));
                                }

                                objectData.CommitChanges();
                            }
                            else
                            {
                                // A new item has no current price to protect, so incoming prices,
                                // zeros included, are stored as they come. Barcodes, description,
                                // unit, cost and catalogs are copied straight from the row.
                                Item newObjectData = new Item()
                                {
                                    Code = importObj.Code,
                                    BarCode = importObj.Barcode,
                                    BarCode2 = importObj.Barcode2,
                                    BarCode3 = importObj.Barcode3,
                                    Name = importObj.Name,
                                    Name2 = importObj.Name2,
                                    Description = importObj.Description,
                                    MUnit = importObj.Unit,
                                    RetailPrice = importObj.Price,
                                    WholesalePrice = importObj.PriceWP,
                                    PriceGroup1 = importObj.Price1,
                                    PriceGroup2 = importObj.Price2,
                                    PriceGroup3 = importObj.Price3,
                                    PriceGroup4 = importObj.Price4,
                                    PriceGroup5 = importObj.Price5,
                                    PriceGroup6 = importObj.Price6,
                                    PriceGroup7 = importObj.Price7,
                                    PriceGroup8 = importObj.Price8,
                                    Cost = importObj.Cost,
                                    Catalog = importObj.Catalog1,
                                    Catalog2 = importObj.Catalog2,
                                    Catalog3 = importObj.Catalog3,
                                };

                                newObjectData.GroupId = GroupIdFor(importObj.Category, importObj.Name, ref sinGrupo, sinGrupoEjemplos);
                                AplicarGrupoDeIva(newObjectData, importObj, returnDiff);
                                newObjectData.CommitChanges();

                                // Unless items are managed per location, the new item's cost is
                                // written to the price history for location 0. It is dated at the
                                // start of today, or at the current moment in 24-hour mode.
                                if (BusinessDomain.AppConfiguration.ItemsManagementType != ItemsManagementType.ItemLocationDetail)
                                {
                                    var datePrice = DateTime.Now.Date;

                                    if (BusinessDomain.AppConfiguration.Mode24Hours)
                                        datePrice = DateTime.Now;

                                    BusinessDomain.DataAccessProvider.SavePriceInItemHistory(0, newObjectData.Id, datePrice, newObjectData.Cost);
                                }
                            }
                        }

                        /* Presentations are joined to the item their row names as parent. */
                        LinkPresentations(exportsTarget);

                        // Only in import mode is the full group list created.
                        if (!returnDiff)
                        {
                            /* Every group the head office sends is created here, even
                             * when none of the imported items uses it. */
                            foreach (var groupName in importExport.allGroups ?? new List<string>())
                            {
                                // Blank names are skipped; each other name goes through the same
                                // '|' path handling as an item's category.
                                if (!string.IsNullOrWhiteSpace(groupName))
                                    GetOrCreateItemsGroup(groupName);
                            }
                        }

                        txItems.Complete();

                        // One entry for all items without a group, with up to five names.
                        if (sinGrupo > 0)
                            ApplicationLogEntry.AddNew(
                                "Sync: artículos sin grupo",
                                1,
                                ("articulos=" + sinGrupo.ToString(CultureInfo.InvariantCulture)
                                 + "; ejemplos: " + string.Join(" | ", sinGrupoEjemplos)));

                        // One entry for all items whose prices were kept, with up to five
                        // descriptions of code, name and the rejected fields.
                        if (preciosConservados > 0)
                            ApplicationLogEntry.AddNew(
                                "Sync: precios rechazados por desproporcionados",
                                1,
                                ("articulos=" + preciosConservados.ToString(CultureInfo.InvariantCulture)
                                 + "; ejemplos: " + string.Join(" | ", preciosConservadosEjemplos)));
                    }

                    if (!returnDiff)
                    {
                        return string.Empty;
                    }

                    // Reloaded after the import, so newly created items and changed prices appear
                    // in the reply.
                    exportObjects = Item.GetAll(null, pagingEnabled: false, beginEditEnabled: false, showPresentations: true, showParent: true);

                    ImportExportItemListSync exportObject = new ImportExportItemListSync()
                    {
                        data = new List<ImportExportItemSync>()
                    };

                    /* The thumbnails' fingerprints, read in one query. */
                    var thumbnails = ThumbnailStamps();
                    // Incoming rows are indexed by code, ignoring case with the invariant culture,
                    // keeping the first row per code and skipping null codes. This differs from
                    // the case-sensitive lookup used during the import.
                    var exportTargetByCode = exportsTarget.Where(r => r.Code != null).GroupBy(r => r.Code, StringComparer.InvariantCultureIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.InvariantCultureIgnoreCase);

                    foreach (var obj in exportObjects)
                    {
                        /* Same restriction as on the way in. */
                        if (syncedGroups.Count > 0
                            && !syncedGroups.Contains(HojaDeGrupo(obj.GroupName)))
                            continue;

                        ImportExportItemSync objectTarget = obj.Code != null && exportTargetByCode.TryGetValue(obj.Code, out var foundTarget) ? foundTarget : null;

                        /* A row goes out when the office did not send it, or when the
                         * station has it differently. */
                        if (objectTarget == null || NombreDeMercancia.ElEscritorioLoTieneDistinto(obj, objectTarget))
                        {
                            // GetVATGroup may return null; in that case both VatGroup and VatRate
                            // go out as null.
                            var vatGrp = obj.GetVATGroup();

                            // Id and CategoryId travel with each row, and Currency carries the
                            // default currency's name on every row.
                            exportObject.data.Add(new ImportExportItemSync()
                            {
                                Code = obj.Code,
                                Id = obj.Id,
                                ImageStamp = thumbnails.TryGetValue(obj.Id, out var stamp) ? stamp : null,
                                VatGroup = vatGrp?.Name,
                                VatRate = vatGrp?.VatValue,
                                Barcode = obj.BarCode,
                                Barcode2 = obj.BarCode2,
                                Barcode3 = obj.BarCode3,
                                Description = obj.Description,
                                Price = obj.RetailPrice,
                                PriceWP = obj.WholesalePrice,
                                Price1 = obj.PriceGroup1,
                                Price2 = obj.PriceGroup2,
                                Price3 = obj.PriceGroup3,
                                Price4 = obj.PriceGroup4,
                                Price5 = obj.PriceGroup5,
                                Price6 = obj.PriceGroup6,
                                Price7 = obj.PriceGroup7,
                                Price8 = obj.PriceGroup8,
                                Cost = obj.Cost,
                                Unit = obj.MUnit,
                                Category = obj.GroupName,
                                CategoryId = obj.GroupId,
                                Name = obj.Name,
                                Name2 = obj.Name2,
                                Currency = Currency.Default.Name,
                                Catalog1 = obj.Catalog,
                                Catalog2 = obj.Catalog2,
                                Catalog3 = obj.Catalog3,
                                /* The code of a presentation's parent item. */
                                Parent = obj.IsPresentation ? obj.Parent?.Code : null,

                                /* The presentation's own factor, sent raw. */
                                Ratio = obj.IsPresentation ? (double?)obj.MUnitRatio : null,
                            });
                        }
                    }

                    // allGroups lists the distinct leaf names of the groups of every loaded item,
                    // compared ignoring case with the current culture. The sheet filter above does
                    // not restrict it.
                    exportObject.allGroups = exportObjects.Select(i => HojaDeGrupo(i.GroupName)).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.CurrentCultureIgnoreCase).ToList();
                    exportObject.status = "ok";

                    return JObject.FromObject(exportObject).ToString();
                }
                else
                {
                    throw new Exception("Query is empty or null");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(SqlErrorText.Describe(ex));
                Console.WriteLine(query);
                throw;
            }

        }

        /// <summary>
        /// Joins every presentation the document brings to the item it names as
        /// parent, when both rows exist and the presentation does not point at it
        /// with the same factor yet.
        /// </summary>
        private static void LinkPresentations(IEnumerable<ImportExportItemSync> imported)
        {
            // Runs once per incoming row, after the items of the same document have been written,
            // so a parent and a presentation created by that document can be found.
            foreach (var row in imported)
            {
                if (row == null || string.IsNullOrWhiteSpace(row.Parent) || string.IsNullOrWhiteSpace(row.Code))
                    continue;

                // Both rows are looked up by code in the store, not in the document.
                var presentation = Item.GetByCode(row.Code, false);
                var item = Item.GetByCode(row.Parent, false);

                // Skips the row when either item is missing, when a row names itself as parent, or
                // when the named parent is itself a presentation. Links therefore stay one level
                // deep.
                if (presentation == null || item == null || item.Id == presentation.Id || item.IsPresentation)
                    continue;

                // The factor comes from the row when it is positive, otherwise from the
                // presentation's current ratio when that is positive, otherwise it is 1. Example:
                // Ratio null with a current ratio of 12 gives 12; Ratio 6 gives 6; both absent or
                // 0 gives 1.
                double factor = row.Ratio != null && row.Ratio.Value > 0
                    ? row.Ratio.Value
                    : (presentation.MUnitRatio > 0 ? presentation.MUnitRatio : 1);

                // When the presentation is already linked to the same parent with a factor within
                // 1e-6, nothing is written, so resending the same document does not commit the
                // presentation again.
                if (presentation.ParentId == item.Id && Math.Abs(presentation.MUnitRatio - factor) <= 1e-6)
                    continue;

                presentation.ParentId = item.Id;
                presentation.MUnitRatio = factor;
                presentation.CommitChanges();
            }
        }

        /// <summary>
        /// 'ID:LENGTH(Data)' of the thumbnail of every item that has one, keyed by
        /// the item's id and built in one query.
        /// </summary>
        private static Dictionary<long, string> ThumbnailStamps()
        {
            var result = new Dictionary<long, string>();

            // Any exception from the query or the reading is caught and dropped. The caller gets
            // whatever was read before it, possibly nothing, and the export carries on without
            // those stamps.
            try
            {
                // Only thumbnails at position 0 that have data are read, one query for all items.
                using (var reader = BusinessDomain.DataAccessProvider.ExecuteReader(
                    "SELECT GoodsID, ID, LENGTH(Data) FROM goodsimages WHERE IsThumbnail <> 0 AND Position = 0 AND Data IS NOT NULL"))
                {
                    // Rows with any null column are skipped, and when several rows share a GoodsID
                    // the last one read wins. Example: image 812 with 4096 bytes gives "812:4096".
                    while (reader.Read())
                        if (!reader.IsDBNull(0) && !reader.IsDBNull(1) && !reader.IsDBNull(2))
                            result[Convert.ToInt64(reader[0])] = Convert.ToInt64(reader[1]).ToString(CultureInfo.InvariantCulture) + ":" + Convert.ToInt64(reader[2]).ToString(CultureInfo.InvariantCulture);
                }
            }
            catch (Exception)
            {
            }

            return result;
        }
        /// <summary>
        /// Assigns an item's VAT group from the incoming row, but only in import mode and only when
        /// the row names a group; otherwise the item's VAT group is left as it is. Groups are found
        /// or created by name.
        /// </summary>
        private static void AplicarGrupoDeIva(Item item, ImportExportItemSync importItem, bool returnDiff)
        {
            if (returnDiff || string.IsNullOrWhiteSpace(importItem.VatGroup))
                return;

            /* Groups are found by name; a new one takes the incoming rate, and an
             * existing one is updated when the rate differs. */
            VATGroup vatGroup = VATGroup.GetByName(importItem.VatGroup);

            if (vatGroup == null)
            {
                // A new group takes the incoming rate, or 0 when no rate came.
                vatGroup = new VATGroup() { Name = importItem.VatGroup, VatValue = importItem.VatRate ?? 0 };
                vatGroup.CommitChanges();
            }
            else if (importItem.VatRate.HasValue && Math.Abs(vatGroup.VatValue - importItem.VatRate.Value) > 0.0001)
            {
                // An existing group's rate is replaced only when a rate came and it differs by
                // more than 0.0001. The change is made to the shared group record, not to this
                // item alone.
                vatGroup.VatValue = importItem.VatRate.Value;
                vatGroup.CommitChanges();
            }

            // The item points at the group by Id; the item's own commit happens in the caller.
            item.VatGroupId = vatGroup.Id;
        }

        /// <summary>
        /// Price the item already has, when the one that arrives is not
        /// credible.
        /// </summary>
        private static double PrecioAceptado(double actual, double entrante, string campo, List<string> rechazados)
        {
            // An item with no positive current price takes the incoming price as it is, zero
            // included.
            if (actual <= 0)
                return entrante;
            // An incoming zero or negative price is refused whenever a positive price is stored.
            if (entrante <= 0)
            {
                rechazados.Add(campo + ": llego 0, se conserva " + actual.ToString(CultureInfo.InvariantCulture));
                return actual;
            }
            // Example: with a current price of 250, an incoming 2.5 gives 2.5 × 100 = 250 ≤ 250
            // and is refused. An incoming 2.51 gives 251 > 250 and is accepted.
            if (entrante * FactorPrecioSospechoso <= actual)
            {
                rechazados.Add(campo + ": llego " + entrante.ToString(CultureInfo.InvariantCulture) + ", se conserva " + actual.ToString(CultureInfo.InvariantCulture));
                return actual;
            }
            // Any incoming price not caught above replaces the current one, however much higher it
            // is.
            return entrante;
        }

        /// <summary>
        /// Manage import/export operationsJSON.
        /// </summary>
        /// <param name="query">JSON containing the list of operations to import.</param>
        /// <returns>JSON result containing the result of the import operation.</returns>
        public string AsJsonImportOperations(string query, bool datesToLocalTime = false)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(query))
                {
                    HashSet<long> answers = new HashSet<long>();
                    RootOperationsSync importObject;

                    /* Even if there is an error in the reporting process, all the other changes are reversed. */
                    using (DbTransaction transaction = new DbTransaction(BusinessDomain.DataAccessProvider))
                    {
                        // The document is parsed inside the transaction, so a parse error leaves
                        // it uncompleted like any other failure.
                        importObject = JsonConvert.DeserializeObject<RootOperationsSync>(query);
                        // ComplexProduction documents wait here, keyed by Acct, until an
                        // AdditionalComplexProduction with the same Acct in the same batch appends
                        // its extra lines and commits them. The order of the two in the document
                        // therefore matters.
                        Dictionary<long, ComplexProduction> opComplexProd = new Dictionary<long, ComplexProduction>();
                        /* One note per payment type and per currency per batch,
                         * not one per operation line */
                        HashSet<string> tiposDePagoTraducidos = new HashSet<string>();
                        // Currency names already logged as unknown in this batch, so each is
                        // logged once.
                        HashSet<string> currenciesNotFound = new HashSet<string>();
                        // Set when a document is saved or a stored sale gets late payments. It
                        // decides whether the batch's summary log entry is written.
                        bool decisionModifyingStock = false;
                        foreach (OperationSync operation in importObject.Operations)
                        {
                            // Each document's ObjectCode must name a location here. An unknown
                            // code throws and abandons the whole batch, including documents
                            // already processed.
                            Location location = Location.GetByCode(operation.ObjectCode);

                            if (location == null)
                            {
                                throw new Exception(Translator.GetString("Location code not found") + " " + operation.ObjectCode);
                            }

                            if ((int)operation.OperType == (int)OperationType.Sale)
                            {
                                answers.Add(location.Id);
                            }

                            int type = (int)operation.OperType;

                            /* Two cash registers at the same location may number their
                             * tickets alike, so a repeated number is compared by the
                             * ticket's own day, and only when that day tells them apart. */
                            DateTime tiendaFechaComparada = TicketRepetido.FechaParaComparar(operation.Date, datesToLocalTime);
                            // When the compared date cannot tell documents apart, numeroRepetido
                            // stays false, and only the date-free existence check below can flag
                            // the number.
                            bool esApartable = TicketRepetido.SirveParaDistinguir(tiendaFechaComparada);
                            // Existence is checked for this location, type and number on the
                            // compared date.
                            bool numeroRepetido = esApartable && BusinessDomain.DataAccessProvider.OperationExistSrcDocId(location.Id, operation.Acct, type, tiendaFechaComparada);

                            // The cashier is looked up only for a repeated number; an unknown user
                            // code leaves it null.
                            long? cajeroId = numeroRepetido ? User.GetByCode(operation.UserCode)?.Id : null;

                            /* The same number on the same day from another cashier. */
                            bool mismoDiaOtroCajero = numeroRepetido && TicketRepetido.CashierCanDistinguish(cajeroId, operation.Items?.Count ?? 0)
                                && !BusinessDomain.DataAccessProvider.OperationExistSrcDocId(location.Id, operation.Acct, type, tiendaFechaComparada, cajeroId.Value);

                            /* The same number on the same day issued at another moment. */
                            DateTime issuedAtEnLocal = TicketRepetido.IssueTimeForComparison(operation.DateIssued, datesToLocalTime);
                            // The moment check runs only when the cashier check did not already
                            // tell the documents apart. It compares the issue times stored for
                            // that number and day with this document's own time.
                            bool mismoDiaOtroMomento = numeroRepetido && !mismoDiaOtroCajero
                                && TicketRepetido.MomentCanDistinguish(issuedAtEnLocal, operation.Items?.Count ?? 0)
                                && !TicketRepetido.IssuedAtTheSameMoment(BusinessDomain.DataAccessProvider.GetSrcDocIssueTimes(location.Id, operation.Acct, type, tiendaFechaComparada), issuedAtEnLocal);

                            /* Otherwise a repeated number is the same document sent again. */
                            bool mismoDocumento = numeroRepetido && !mismoDiaOtroCajero && !mismoDiaOtroMomento;

                            // The date-free check catches a number stored on another day. A resent
                            // document, or any repeat whose date is unusable, takes the branch
                            // below. Other repeats are warned about and saved as new. Example: a
                            // number stored three days ago, a usable date and nothing on the
                            // compared date give an OtherDate warning, then the document is saved.
                            if (mismoDocumento || mismoDiaOtroCajero || mismoDiaOtroMomento || BusinessDomain.DataAccessProvider.OperationExistSrcDocId(location.Id, operation.Acct, type))
                            {
                                if (mismoDocumento || !esApartable)
                                {
                                    /* A sale already stored here only gets the payments it still lacks. */
                                    if ((int)operation.OperType != (int)OperationType.Sale)
                                        continue;

                                    // The compared date is passed only when it is usable;
                                    // otherwise the stored sale is found by its number alone.
                                    if (CompletarCobrosDeVentaYaGuardada(location, operation, esApartable ? tiendaFechaComparada : (DateTime?)null, tiposDePagoTraducidos, currenciesNotFound))
                                        decisionModifyingStock = true;

                                    continue;
                                }

                                // After the warning, control falls through, and the document is
                                // saved as a new one with the same number.
                                AvisarDeChoqueDeNumeracion(location, operation, tiendaFechaComparada,
                                    mismoDiaOtroCajero ? NumberCollision.SameDayOtherCashier : mismoDiaOtroMomento ? NumberCollision.SameDayOtherMoment : NumberCollision.OtherDate);
                            }

                            /* Payments of a sale that is not stored here are ignored. */
                            if ((int)operation.OperType == (int)OperationType.Sale && (operation.Items == null || operation.Items.Count == 0))
                            {
                                // This check comes after the repeated-number branch, so a
                                // payments-only document for a stored sale has already been
                                // handled there. Here it refers to a sale the store does not hold,
                                // and it is only logged.
                                ApplicationLogEntry.AddNew(
                                    "Sync: cobro de una venta que aqui no esta, se ignora",
                                    BusinessDomain.LoggedUser.Id,
                                    "ubicacion=" + location.Name + "; numero=" + operation.Acct.ToString());
                                continue;
                            }

                            // VAT is filled in before the short-sale check and before the lines
                            // are copied, so both see numbers instead of null.
                            FillMissingLineVat(operation);
                            // Only sales are checked. A sale turned away is skipped without any
                            // write, and its next resend is counted again.
                            if ((int)operation.OperType == (int)OperationType.Sale && SeDescartaPorLlegarAMedias(location, operation))
                                continue;

                            decisionModifyingStock = true;
                            // The plain Operation stays in place for types the switch does not
                            // build, and their first line then throws "Operations not supported".
                            Operation operationDB = new Operation();

                            switch ((OperationType)((int)operation.OperType))
                            {
                                case OperationType.Purchase:
                                    operationDB = new Purchase();
                                    break;
                                case OperationType.Waste:
                                    operationDB = new Waste();
                                    break;
                                case OperationType.StockTakingOperation:
                                    operationDB = new StockTakingOperation();
                                    break;
                                case OperationType.PurchaseReturn:
                                    operationDB = new PurchaseReturn();
                                    break;
                                case OperationType.WriteOff:
                                    operationDB = new WriteOff();
                                    break;
                                case OperationType.Sale:
                                    operationDB = new Sale();
                                    break;
                                case OperationType.SaleReturn:
                                    operationDB = new SaleReturn();
                                    break;
                                case OperationType.Transfer:
                                    operationDB = new Transfer();
                                    break;
                                case OperationType.ComplexProduction:
                                    operationDB = new ComplexProduction();
                                    break;
                                case OperationType.AdditionalComplexProduction:
                                    // An AdditionalComplexProduction reuses the pending
                                    // ComplexProduction with the same Acct, so its lines are
                                    // appended to that document.
                                    if (opComplexProd.ContainsKey(operation.Acct))
                                    {
                                        operationDB = opComplexProd[operation.Acct];
                                    }
                                    break;
                                case OperationType.Onhold:
                                    break;
                                case OperationType.Fiscal:
                                    break;
                                case OperationType.Cashbox:
                                    break;
                                default:
                                    break;
                            }

                            operationDB.LocationId = location.Id;

                            User user = User.GetByCode(operation.UserCode);
                            if (user == null)
                            {
                                // An unknown or missing user code falls back to user id 1, and the
                                // logged user below takes the same value.
                                operationDB.UserId = 1;
                            }
                            else
                            {
                                operationDB.UserId = user.Id;
                            }

                            operationDB.LoggedUserId = operationDB.UserId;

                            Partner partner = null;

                            if (string.IsNullOrWhiteSpace(operation.PartnerCode))
                            {
                                // A blank partner code means the cached partner with id 1; a named
                                // but unknown code throws and abandons the batch.
                                partner = Partner.Cache.GetById(1);
                            }
                            else
                            {
                                partner = Partner.GetByCode(operation.PartnerCode);
                            }

                            if (partner == null)
                            {
                                throw new Exception(Translator.GetString("Partner code not found") + " " + operation.PartnerCode);
                            }

                            operationDB.PartnerId = partner.Id;
                            operationDB.PartnerName = partner.Name;

                            // With datesToLocalTime, both values are converted to local time
                            // first. Date keeps only the day and TimeStamp the full moment, so a
                            // Date of 14:00 is stored as that day's midnight.
                            if (datesToLocalTime)
                            {
                                operationDB.Date = operation.Date.ToLocalTime().Date;
                                operationDB.TimeStamp = operation.DateIssued.ToLocalTime();
                            }
                            else
                            {
                                operationDB.Date = operation.Date.Date;
                                operationDB.TimeStamp = operation.DateIssued;
                            }

                            // The Note carries the batch's SyncId.
                            operationDB.Note = Translator.GetString("Import id: ") + importObject.SyncId;
                            // The station's own number is stored as the reference document id, on
                            // the operation here and on each line below.
                            operationDB.ReferenceDocumentId = operation.Acct;

                            foreach (ItemDetailSync itemDetail in operation.Items)
                            {
                                OperationDetail newOpDetail = null;

                                switch ((OperationType)((int)operation.OperType))
                                {
                                    case OperationType.Purchase:
                                        newOpDetail = ((Purchase)operationDB).AddNewDetail();
                                        break;
                                    case OperationType.Waste:
                                        newOpDetail = ((Waste)operationDB).AddNewDetail();
                                        break;
                                    case OperationType.StockTakingOperation:
                                        newOpDetail = ((StockTakingOperation)operationDB).AddNewDetail();
                                        break;
                                    case OperationType.PurchaseReturn:
                                        newOpDetail = ((PurchaseReturn)operationDB).AddNewDetail();
                                        break;
                                    case OperationType.WriteOff:
                                        newOpDetail = ((WriteOff)operationDB).AddNewDetail();
                                        break;
                                    case OperationType.Sale:
                                        newOpDetail = ((Sale)operationDB).AddNewDetail();
                                        break;
                                    case OperationType.SaleReturn:
                                        newOpDetail = ((SaleReturn)operationDB).AddNewDetail();
                                        break;
                                    case OperationType.Transfer:
                                        newOpDetail = ((Transfer)operationDB).AddNewDetail();
                                        break;
                                    case OperationType.ComplexProduction:
                                        newOpDetail = ((ComplexProduction)operationDB).AddNewDetail();
                                        break;
                                    case OperationType.AdditionalComplexProduction:
                                        newOpDetail = ((ComplexProduction)operationDB).AddNewAdditionalDetail();
                                        break;
                                    case OperationType.Onhold:
                                        break;
                                    case OperationType.Fiscal:
                                        break;
                                    case OperationType.Cashbox:
                                        break;
                                    default:
                                        break;
                                }

                                // Reached for document types without a detail builder. The
                                // exception abandons the batch.
                                if (newOpDetail == null)
                                    throw new Exception(Translator.GetString("Operations not supported") + " " + (OperationType)((int)operation.OperType));

                                newOpDetail.ReferenceDocumentId = operation.Acct;

                                Item item = Item.GetByCode(itemDetail.ItemCode, false);

                                /* An item not known here yet is created from the
                                 * sale's own figures instead of refusing the batch. */
                                if (item == null)
                                {
                                    // A blank item code is the only case that is still refused.
                                    if (string.IsNullOrWhiteSpace(itemDetail.ItemCode))
                                        throw new Exception(Translator.GetString("Item code not found") + " " + itemDetail.ItemCode);

                                    // Name and Name2 fall back to the code when the line has no
                                    // name; retail price and cost come from the line.
                                    item = new Item()
                                    {
                                        Code = itemDetail.ItemCode,
                                        Name = string.IsNullOrWhiteSpace(itemDetail.ItemName) ? itemDetail.ItemCode : itemDetail.ItemName,
                                        Name2 = string.IsNullOrWhiteSpace(itemDetail.ItemName) ? itemDetail.ItemCode : itemDetail.ItemName,
                                        RetailPrice = itemDetail.Price,
                                        Cost = itemDetail.PriceIn
                                    };

                                    /* Group 1 when the line brings no category. */
                                    item.GroupId = GetOrCreateItemsGroup(itemDetail.Category ?? string.Empty)?.Id ?? 1;
                                    item.CommitChanges();

                                    if (BusinessDomain.AppConfiguration.ItemsManagementType != ItemsManagementType.ItemLocationDetail)
                                    {
                                        // The cost history entry uses the document's TimeStamp in
                                        // 24-hour mode, and its day otherwise.
                                        BusinessDomain.DataAccessProvider.SavePriceInItemHistory(0, item.Id, BusinessDomain.AppConfiguration.Mode24Hours ? operationDB.TimeStamp : operationDB.Date, item.Cost);
                                    }

                                    /* Not an error: the ticket that goes up with it is real,
                                     * and from the next load on the master knows this code. */
                                    ApplicationLogEntry.AddNew(
                                        "Sync: mercancia creada desde una operacion",
                                        operationDB.UserId,
                                        "codigo=" + itemDetail.ItemCode + "; nombre=" + item.Name
                                        + "; grupo=" + (itemDetail.Category ?? string.Empty));
                                }

                                newOpDetail.Item = item;
                                newOpDetail.ItemId = item.Id;
                                newOpDetail.ItemName = item.Name;
                                newOpDetail.PriceOut = itemDetail.Price;
                                newOpDetail.PriceIn = itemDetail.PriceIn;
                                newOpDetail.Quantity = itemDetail.Qtty;
                                // Any VAT still null at this point is stored as 0.
                                newOpDetail.VATIn = itemDetail.VatIn ?? 0;
                                newOpDetail.VATOut = itemDetail.VatOut ?? 0;

                                /* A sale line without cost takes the item's cost at the
                                 * document's moment, and the gap is recorded. */
                                if (newOpDetail.PriceIn <= 0 && (operationDB is Sale || operationDB is SaleReturn))
                                {
                                    // The same date goes to UpdateCostDetail and to
                                    // MissingCost.Record, so both refer to one moment: the full
                                    // timestamp in 24-hour mode, the document's day otherwise.
                                    DateTime costDate = BusinessDomain.AppConfiguration.Mode24Hours ? operationDB.TimeStamp : operationDB.Date;
                                    Item.UpdateCostDetail(operationDB, newOpDetail, item, costDate, false, 0);

                                    MissingCost.Record(operationDB, newOpDetail, item, costDate);
                                }

                                if (operationDB.OperationType == OperationType.StockTakingOperation)
                                {
                                    // Expected quantity is the availability at the document's
                                    // moment, and the entered quantity is the counted amount from
                                    // the line.
                                    newOpDetail.ExpectedQuantity = Item.GetAvailabilityAtDate(newOpDetail.ItemId, operationDB.LocationId, BusinessDomain.AppConfiguration.Mode24Hours ? operationDB.TimeStamp : operationDB.Date);
                                    ((StockTakingOperationDetail)newOpDetail).EnteredQuantity = itemDetail.Qtty;
                                }

                                if (operationDB.OperationType == OperationType.Purchase || operationDB.OperationType == OperationType.StockTakingOperation)
                                {
                                    // Location 0 is used unless items are managed per location.
                                    long idLoc = BusinessDomain.AppConfiguration.ItemsManagementType == ItemsManagementType.ItemLocationDetail ? operationDB.LocationId : 0;
                                    ObjectsContainer<double, double> itemAvailablePI = Item.GetAvailabilityAndPriceInAtDate(item, idLoc, operationDB.Date);

                                    /* Se guarda el historial sólo si hubiera con un precio diferente */
                                    if (null == itemAvailablePI || (Math.Abs(itemAvailablePI.Value2 - newOpDetail.PriceIn) > 0.000001))
                                    {
                                        // A history entry is written when no availability came
                                        // back or when the price differs by more than 0.000001.
                                        BusinessDomain.DataAccessProvider.SavePriceInItemHistory(idLoc, newOpDetail.ItemId, BusinessDomain.AppConfiguration.Mode24Hours ? operationDB.TimeStamp : operationDB.Date, newOpDetail.PriceIn);
                                    }
                                }

                                /* In a purchase, the line's cost becomes the item's cost. */
                                if (operationDB.OperationType == OperationType.Purchase)
                                {
                                    // The item's cost is replaced and committed for every purchase
                                    // line, so with two lines for the same item the last line's
                                    // cost remains.
                                    item.Cost = itemDetail.PriceIn;
                                    item.CommitChanges();
                                }
                            }

                            // The source is the document's own location. The target is looked up
                            // by TransferObjectCode, and an unknown code throws.
                            if ((int)operation.OperType == (int)OperationType.Transfer)
                            {
                                ((Transfer)operationDB).SourceLocationId = location.Id;

                                /* Transfer destiny */
                                location = Location.GetByCode(operation.TransferObjectCode);

                                if (location == null)
                                    throw new Exception(Translator.GetString("Location code not found") + " " + operation.TransferObjectCode);

                                ((Transfer)operationDB).TargetLocationId = location.Id;
                            }

                            if ((int)operation.OperType == (int)OperationType.ComplexProduction)
                            {
                                // A ComplexProduction is not committed here; it waits for its
                                // additional lines.
                                opComplexProd.Add(operation.Acct, (ComplexProduction)operationDB);
                            }
                            else if ((int)operation.OperType == (int)OperationType.AdditionalComplexProduction)
                            {
                                // The pending production is committed with the additional lines,
                                // then removed so the Acct can be used again.
                                operationDB.Commit();
                                opComplexProd.Remove(operation.Acct);
                            }
                            else
                            {
                                operationDB.Commit();
                            }

                            // Commit los pagos de las ventas y compras
                            if (operationDB.OperationType == OperationType.Purchase || operationDB.OperationType == OperationType.PurchaseReturn ||
                                operationDB.OperationType == OperationType.Sale || operationDB.OperationType == OperationType.SaleReturn)
                            {
                                // Payments are stored only for these four document types, each
                                // resolved and then written through RegistrarCobroImportado.
                                foreach (PaymentSync paymt in operation.Payments)
                                {
                                    // The resolved type may be created on the fly or come from a
                                    // base-type match; both cases are logged once per name per
                                    // batch.
                                    PaymentType dbPaymt = ResolverTipoDePago(paymt, operationDB.UserId, tiposDePagoTraducidos);

                                    // 1 for Sale and PurchaseReturn, -1 for Purchase and SaleReturn.
                                    int sign = 1;
                                    string msgPaymentFormat = string.Empty;

                                    // The switch picks the description format and the sign, which
                                    // together drive the cash-desk entry.
                                    switch ((OperationType)((int)operation.OperType))
                                    {
                                        case OperationType.Purchase:
                                            msgPaymentFormat = Translator.GetString("Purchase. {0}, {1}");
                                            sign = -1;
                                            break;
                                        case OperationType.PurchaseReturn:
                                            msgPaymentFormat = Translator.GetString("Purchase Return No. {0}, {1}");
                                            sign = 1;
                                            break;
                                        case OperationType.Sale:
                                            msgPaymentFormat = Translator.GetString("Sale No. {0}, {1}");
                                            sign = 1;
                                            break;
                                        case OperationType.SaleReturn:
                                            msgPaymentFormat = Translator.GetString("Sale Return No. {0}, {1}");
                                            sign = -1;
                                            break;
                                    }

                                    // A currency not held here resolves to null, and the payment
                                    // then stays in the base currency.
                                    Currency currency = ResolveCurrency(paymt.CurrencyName, operationDB.UserId, currenciesNotFound);
                                    RegistrarCobroImportado(operationDB, dbPaymt, paymt.AmountTotal, sign, msgPaymentFormat, currency, paymt.CurrencyRate);
                                }
                            }
                        }

                        // Cash-desk movements are handled after all documents, within the same
                        // transaction. A return from the lambda skips only the current movement.
                        importObject.CashbookSyncs.ForEach(cashbookSync =>
                        {
                            var location = Location.GetByCode(cashbookSync.ObjectCode);

                            if (location == null)
                            {
                                throw new Exception(Translator.GetString("Location code not found") + " " + cashbookSync.ObjectCode);
                            }

                            // The subtype name is only checked for existence, and an unknown one
                            // abandons the batch. The stored subtype comes from the numeric Type.
                            if (!string.IsNullOrEmpty(cashbookSync.SubTypeName))
                            {
                                var cashbookSubType = CashbookType.GetByName(cashbookSync.SubTypeName);

                                if (cashbookSubType == null)
                                {
                                    throw new Exception(Translator.GetString("Cashbook type name not found") + " " + cashbookSync.SubTypeName);
                                }
                            }

                            // Same partner rule as for documents: a blank code means id 1, and an
                            // unknown code throws.
                            var partner = string.IsNullOrWhiteSpace(cashbookSync.PartnerCode) ? Partner.Cache.GetById(1) : Partner.GetByCode(cashbookSync.PartnerCode);

                            if (partner == null)
                            {
                                throw new Exception(Translator.GetString("Partner code not found") + " " + cashbookSync.PartnerCode);
                            }

                            // A movement without a valid time takes its date, or the
                            // moment it is received here.
                            if (cashbookSync.UserRealTime < new DateTime(2000, 1, 1))
                                cashbookSync.UserRealTime = cashbookSync.Date >= new DateTime(2000, 1, 1) ? cashbookSync.Date : DateTime.Now;

                            // The order matters: UserRealTime is repaired first from Date, then
                            // Date from UserRealTime. If both are before the cutoff, UserRealTime
                            // becomes now and Date becomes today; if only Date is bad, it takes
                            // UserRealTime's day.
                            if (cashbookSync.Date < new DateTime(2000, 1, 1))
                                cashbookSync.Date = cashbookSync.UserRealTime.Date;

                            // The existence check uses the repaired time, so a resent movement
                            // with the same location, ID, type, amount and time is skipped.
                            if (ConfigurationNeo.DataProviderExtender.CashbookEntryExists(location.Id, cashbookSync.ID, cashbookSync.OperType, cashbookSync.Profit, cashbookSync.UserRealTime))
                                return; // The same movement, coming from a lot the station sends again.

                            var cashBookEntry = new CashBookEntry()
                            {
                                Amount = cashbookSync.Profit,
                                Date = cashbookSync.Date,
                                TimeStamp = cashbookSync.UserRealTime,
                                LocationId = location.Id,
                                PartnerId = partner.Id,
                                Description = cashbookSync.Description,
                                TurnoverType = (TurnoverType)cashbookSync.OperType,
                                OperationNumber = cashbookSync.ID,
                                TurnoverSubType = cashbookSync.Type
                            };

                            var user = User.GetByCode(cashbookSync.UserCode);

                            if (user == null)
                            {
                                // An unknown user code falls back to user id 1.
                                cashBookEntry.UserId = 1;
                            }
                            else
                            {
                                cashBookEntry.UserId = user.Id;
                            }

                            cashBookEntry.CommitChanges();
                        });

                        // A single summary entry per batch, and only when something was written to
                        // stock or payments.
                        if (decisionModifyingStock)
                            ApplicationLogEntry.AddNew(Translator.GetString("Import operations bye SyncApi and id: ") + importObject.SyncId, BusinessDomain.LoggedUser.Id, "SyncApi" + importObject.SyncId);

                        // Completed only after every document and every movement has passed, so
                        // any exception before this point leaves the whole batch uncommitted.
                        transaction.Complete();
                    }

                    // The availability store is rebuilt after every batch that completes, outside
                    // the transaction.
                    ConfigurationNeo.DataProviderExtender.RebuildAvailabilityStore();

                    return JObject.FromObject(new { status = "ok", message = "Operations imported successfully" }).ToString();
                }
                else
                {
                    throw new Exception("Query is empty or null");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(SqlErrorText.Describe(ex));
                // On failure only the query's length is printed, not its text.
                Console.WriteLine("ImportOperations: lote rechazado (" + (query?.Length ?? 0) + " caracteres)");
                throw;
            }
        }

        /// <summary>
        /// Manage export operationsJSON.
        /// </summary>
        /// <param name="query">JSON string containing the report parameters.</param>
        /// <param name="result"><see cref="RootOperationsSync"/> object containing the result of the operation.</param>
        /// <returns>JSON string containing the operations data.</returns>
        public string AsJsonExportOperations(string query, out RootOperationsSync result)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(query))
                {
                    OperationsReportParamsSync reportParams = JsonConvert.DeserializeObject<OperationsReportParamsSync>(query);
                    // Stays 0 when no objectCode is given, and is passed on unchanged to the three
                    // queries.
                    long objectId = 0;

                    if (!string.IsNullOrEmpty(reportParams.objectCode))
                    {
                        Location location = Location.GetByCode(reportParams.objectCode);
                        if (location == null)
                        {
                            throw new Exception(Translator.GetString("Location code not found") + " " + reportParams.objectCode);
                        }
                        objectId = location.Id;
                    }

                    List<long> acctsToResend = reportParams.acctsToResend;

                    /* rows */
                    List<OperationRow> exportOperations = ConfigurationNeo.DataProviderExtender.GetAllOperations(reportParams.startDate.DateTime, reportParams.endDate.DateTime, reportParams.idOperationFrom, objectId, reportParams.opertypes, acctsToResend, reportParams.stockTakingCountedOnly);

                    // Each GroupBy key becomes one exported document, and its first row supplies
                    // the header fields.
                    var exportOperationsByGroup = exportOperations.GroupBy(o => o.GroupBy).ToDictionary(g => g.Key, g => g.ToList());

                    // Payments are read with the same window and filters, and grouped by the same
                    // kind of key so they can be joined to the documents.
                    List<PaymentRow> exportPayments = ConfigurationNeo.DataProviderExtender.GetAllPayments(reportParams.startDate.DateTime, reportParams.endDate.DateTime, reportParams.idPaymentFrom, objectId, reportParams.opertypes, acctsToResend);

                    var exportPaymentsByGroup = exportPayments.GroupBy(o => o.GroupBy).ToDictionary(g => g.Key, g => g.ToList());

                    // Cash desk movements exported with the operations.
                    string exportOperTypesCashbook = string.Join(",", 7, 5, 2, 3, 9, 4, 3, 6);
                    // The ReturnCBType values of the current shift profile are joined into a comma
                    // list and passed along with the fixed type list.
                    string exportOperTypesBoxReturn = string.Join(",", ShiftSettingsGlobalDB.CurrentProfile().ReturnCBType);
                    List<CashbookRow> exportCashbook = ConfigurationNeo.DataProviderExtender.GetAllCashbook(reportParams.startDate.DateTime, reportParams.endDate.DateTime, reportParams.idCashbookFrom, objectId, exportOperTypesCashbook, exportOperTypesBoxReturn);

                    CompanyRecord.GetDefault();
                    var rootOperationsSync = new RootOperationsSync();
                    // SyncId is the current local time formatted in the current culture.
                    rootOperationsSync.SyncId = DateTime.Now.ToString();
                    // Each cursor is the highest ID read, or the starting ID when nothing was
                    // read, so the next call continues from the same point. Example:
                    // idOperationFrom 500 with no rows gives 500, and rows 501 to 530 give 530.
                    rootOperationsSync.LastOperationsId = exportOperations.Count == 0 ? reportParams.idOperationFrom : exportOperations.DefaultIfEmpty(new OperationRow()).Max(op => op.ID);
                    rootOperationsSync.LastPaymentId = exportPayments.Count == 0 ? reportParams.idPaymentFrom : exportPayments.DefaultIfEmpty(new PaymentRow()).Max(pay => pay.ID);
                    rootOperationsSync.LastCashbookId = exportCashbook.Count == 0 ? reportParams.idCashbookFrom : exportCashbook.DefaultIfEmpty(new CashbookRow()).Max(ca => ca.ID);

                    foreach (var group in exportOperationsByGroup)
                    {
                        var exportOpsByGroup = exportOperationsByGroup[group.Key];

                        OperationSync operationSync = new OperationSync()
                        {
                            ObjectCode = exportOpsByGroup[0].ObjectCode,
                            Acct = exportOpsByGroup[0].Acct,
                            OperType = exportOpsByGroup[0].OperType,
                            Date = exportOpsByGroup[0].Date,
                            DateIssued = exportOpsByGroup[0].UserRealTime,
                            Note = exportOpsByGroup[0].Note,
                            PartnerCode = exportOpsByGroup[0].PartnerCode,
                            UserCode = exportOpsByGroup[0].UserCode,
                            InvoiceNumber = exportOpsByGroup[0].InvoiceNumber,
                            InvoiceDate = exportOpsByGroup[0].InvoiceDate,
                        };

                        foreach (OperationRow op in exportOpsByGroup)
                        {
                            /* The VAT of every line travels with it. */
                            operationSync.Items.Add(new ItemDetailSync()
                            {
                                Discount = op.Discount,
                                ItemCode = op.GoodCode,
                                Category = op.ItemGroupRoot,
                                ItemName = op.GoodName,
                                ItemId = op.GoodID,
                                Price = op.PriceOut,
                                PriceIn = op.PriceIn,
                                Qtty = op.Qtty,
                                AmountTotal = op.Total,
                                VatIn = op.VATIn,
                                VatOut = op.VATOut
                            });
                            // Document totals are sums over the lines: AmountTotal from Total and
                            // AmountTotalIn from TotalIn.
                            operationSync.AmountTotal += op.Total;
                            operationSync.AmountTotalIn += op.TotalIn;
                        }

                        if (operationSync.OperType == (int)OperationType.Transfer)
                        {
                            // The transfer target comes from the first row, like the rest of the
                            // header.
                            operationSync.TransferObjectCode = exportOpsByGroup[0].TransferToObjectCode;
                        }

                        rootOperationsSync.Operations.Add(operationSync);

                        // Payments join a document only through an equal group key; payment groups
                        // without a document are handled by the loop below.
                        if (exportPaymentsByGroup.ContainsKey(group.Key))
                        {
                            foreach (PaymentRow paymt in exportPaymentsByGroup[group.Key])
                            {
                                operationSync.Payments.Add(new PaymentSync()
                                {
                                    PaymentMethod = paymt.PaymentMethod,
                                    AmountTotal = paymt.Amount,
                                    PaymentTypeName = paymt.PaymentTypeName,
                                    CurrencyName = paymt.CurrencyName,
                                    CurrencyRate = paymt.CurrencyRate
                                });
                            }
                        }
                    }

                    /* When asked for, payments of sales whose operation is not in this lot are sent as an operation with payments only, so the receiver can add them to the sale it already has. */
                    foreach (var pagoSuelto in reportParams.cobrosSueltos ? exportPaymentsByGroup : new Dictionary<string, List<PaymentRow>>())
                    {
                        // Groups already sent as documents are skipped.
                        if (exportOperationsByGroup.ContainsKey(pagoSuelto.Key))
                            continue;

                        PaymentRow prow = pagoSuelto.Value[0];

                        // Only sales qualify, judged by the first payment row, which also supplies
                        // the header.
                        if (prow.OperType != (int)OperationType.Sale)
                            continue;

                        // The document has no lines. On the importing side, a stored sale with
                        // this number gets its missing payments, while a sale that is not found is
                        // logged and ignored.
                        OperationSync pagosSueltos = new OperationSync()
                        {
                            ObjectCode = prow.ObjectCode,
                            Acct = prow.Acct,
                            OperType = prow.OperType,
                            Date = prow.Date,
                            DateIssued = prow.UserRealTime,
                            PartnerCode = prow.PartnerCode,
                            UserCode = prow.UserCode,
                        };

                        foreach (PaymentRow p in pagoSuelto.Value)
                            pagosSueltos.Payments.Add(new PaymentSync()
                            {
                                PaymentMethod = p.PaymentMethod,
                                AmountTotal = p.Amount,
                                PaymentTypeName = p.PaymentTypeName,
                                CurrencyName = p.CurrencyName,
                                CurrencyRate = p.CurrencyRate
                            });

                        rootOperationsSync.Operations.Add(pagosSueltos);
                    }

                    // Cash-desk rows are copied field for field.
                    rootOperationsSync.CashbookSyncs = exportCashbook.Select(row => new CashbookSync()
                    {
                        ID = row.ID,
                        Profit = row.Profit,
                        Description = row.Description,
                        OperType = row.OperType,
                        Type = row.Type,
                        Sign = row.Sign,
                        UserCode = row.UserCode,
                        PartnerCode = row.PartnerCode,
                        ObjectCode = row.ObjectCode,
                        Date = row.Date,
                        UserRealTime = row.UserRealTime,
                        SubTypeName = row.SubTypeName
                    }).ToList();

                    // result is set only on this success path; failures leave through the
                    // exception.
                    result = rootOperationsSync;

                    return JObject.FromObject(rootOperationsSync).ToString();
                }
                else
                {
                    throw new Exception("Query is empty or null");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(SqlErrorText.Describe(ex));
                Console.WriteLine(query);
                throw;
            }
        }

        /// <summary>
        /// Manage import available.
        /// </summary>
        /// <param name="query">Operation details.</param>
        /// <returns>Import status.</returns>
        public string AsJsonImportAvailable(string query)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(query))
                {
                    RootItemAvailabilitySync rootItemAvailabilitySync = JsonConvert.DeserializeObject<RootItemAvailabilitySync>(query);
                    /* When the station syncs by group sheets, codes it does not know
                     * are counted and skipped instead of refusing the whole count. */
                    bool masterDictaDeLosGrupos = StationCatalog.Groups().Count > 0;
                    // Counts reported codes that no item here has, when the station syncs by
                    // sheets.
                    int codigosAjenos = 0;
                    // Changes are gathered first for all locations, before any write, so an
                    // unknown location or code throws before anything is saved.
                    List<KeyValuePair<Location, List<KeyValuePair<Item, ItemAvailabilitySync>>>> locationItemAvailabilities = new List<KeyValuePair<Location, List<KeyValuePair<Item, ItemAvailabilitySync>>>>();

                    foreach (LocationItemAvailabilitySync locItemAvail in rootItemAvailabilitySync.LocationItemAvailabilities)
                    {
                        Location location = Location.GetByCode(locItemAvail.objectCode);

                        if (location == null)
                        {
                            throw new Exception(Translator.GetString("Location code not found") + " " + locItemAvail.objectCode);
                        }

                        // The comparison moment is taken once per location.
                        DateTime dtNow = BusinessDomain.Now;
                        List<KeyValuePair<Item, ItemAvailabilitySync>> importItemsKvp = new List<KeyValuePair<Item, ItemAvailabilitySync>>();
                        foreach (ItemAvailabilitySync itemAvailable in locItemAvail.ItemsAvailability)
                        {
                            Item itemByCode = Item.GetByCode(itemAvailable.Code, false);

                            if (itemByCode == null)
                            {
                                // Whether an unknown code is counted or throws depends on
                                // StationCatalog.Groups having any entries.
                                if (masterDictaDeLosGrupos)
                                    codigosAjenos++;
                                else
                                    throw new Exception(Translator.GetString("Item code not found") + " " + itemAvailable.Code);
                            }
                            else if (LocalAvailability(itemByCode.Id, location.Id, dtNow) != itemAvailable.Amount) /* has changes? */
                            {
                                // Only items whose local availability differs from the reported
                                // amount are kept.
                                importItemsKvp.Add(new KeyValuePair<Item, ItemAvailabilitySync>(itemByCode, itemAvailable));
                            }
                        }
                        // A location is added even when none of its items changed. It later builds
                        // a stock taking that is not saved, but still gets its log entry.
                        locationItemAvailabilities.Add(new KeyValuePair<Location, List<KeyValuePair<Item, ItemAvailabilitySync>>>(location, importItemsKvp));
                    }

                    /* The availability store is rebuilt once per lot, and only when
                     * some stock taking was actually saved. */
                    bool difCambio = false;
                    // All the stock takings share one DbTransaction.
                    using (DbTransaction tx = new DbTransaction(BusinessDomain.DataAccessProvider))
                    {
                        foreach (KeyValuePair<Location, List<KeyValuePair<Item, ItemAvailabilitySync>>> locItemAvail in locationItemAvailabilities)
                        {
                            StockTakingOperation stockTakingOperation = new StockTakingOperation();

                            stockTakingOperation.LocationId = locItemAvail.Key.Id;
                            // Every stock taking is filed under user 1 and partner 1, with that
                            // partner's name.
                            stockTakingOperation.UserId = 1;
                            stockTakingOperation.PartnerId = 1;
                            stockTakingOperation.PartnerName = Partner.GetById(1).Name;
                            stockTakingOperation.Date = BusinessDomain.Now.Date;
                            stockTakingOperation.TimeStamp = BusinessDomain.Now;
                            stockTakingOperation.Note = Translator.GetString("SyncApi");
                            stockTakingOperation.LoggedUserId = BusinessDomain.LoggedUser.Id;

                            foreach (KeyValuePair<Item, ItemAvailabilitySync> itemAvailable in locItemAvail.Value)
                            {
                                // Availability is read again at the stock taking's own TimeStamp,
                                // and a line is added only when it still differs. An item that
                                // changed between the two reads may therefore be dropped.
                                double availability = LocalAvailability(itemAvailable.Key.Id, stockTakingOperation.LocationId, stockTakingOperation.TimeStamp);
                                if (availability != itemAvailable.Value.Amount)
                                {
                                    /* When there is no difference do not add the stock taking detail. */
                                    var stockTakingOpDetail = stockTakingOperation.AddNewDetail();
                                    stockTakingOpDetail.Item = itemAvailable.Key;
                                    stockTakingOpDetail.ItemId = itemAvailable.Key.Id;
                                    // PriceIn comes from the station's report and PriceOut from
                                    // the item's retail price.
                                    stockTakingOpDetail.PriceIn = itemAvailable.Value.PriceIn;
                                    stockTakingOpDetail.PriceOut = itemAvailable.Key.RetailPrice;
                                    stockTakingOpDetail.ExpectedQuantity = availability;
                                    stockTakingOpDetail.EnteredQuantity = itemAvailable.Value.Amount;
                                }
                            }

                            /* A stock taking without details is not saved. */
                            if (stockTakingOperation.Details.Count > 0)
                            {
                                stockTakingOperation.Commit();
                                difCambio = true;
                            }
                            // One log entry per location, whether or not its stock taking was
                            // saved.
                            ApplicationLogEntry.AddNew(Translator.GetString("Import stock bye SyncApi: "), BusinessDomain.LoggedUser.Name);
                        }
                        // Unknown codes are summed over all locations into one entry.
                        if (codigosAjenos > 0)
                            ApplicationLogEntry.AddNew(
                                "Sync: availability of items this terminal does not sell",
                                1,
                                "items=" + codigosAjenos.ToString(CultureInfo.InvariantCulture));
                        tx.Complete();
                    }
                    // difCambio is set only when a stock taking was committed, so an unchanged lot
                    // skips the rebuild.
                    if (difCambio)
                        ConfigurationNeo.DataProviderExtender.RebuildAvailabilityStore();

                    return JObject.FromObject(new { status = "ok", message = "Operations imported successfully" }).ToString();
                }
                else
                {
                    throw new Exception("Query is empty or null");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(SqlErrorText.Describe(ex));
                Console.WriteLine(query);
                throw;
            }
        }

        /// <summary>
        /// Reads an item's availability at a location and moment. A result of double.MaxValue comes
        /// back as 0, so comparisons treat it as no stock.
        /// </summary>
        private static double LocalAvailability(long itemId, long locationId, DateTime at)
        {
            double availability = Item.GetAvailabilityAtDate(itemId, locationId, at);
            return availability.Equals(double.MaxValue) ? 0.0 : availability;
        }

        /// <summary>
        /// Manage export availability.
        /// </summary>
        /// <param name="query">Operation arguments.</param>
        /// <returns>JSON containing the measured merchandise.</returns>
        public string AsJsonExportAvailable(string query)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(query))
                {
                    AvailableReportParamsSync reportParams = JsonConvert.DeserializeObject<AvailableReportParamsSync>(query);

                    // objectCodes is split on commas without trimming, and each code must name a
                    // location or the whole call fails before anything is exported.
                    string[] objectsCode = reportParams.objectCodes.Split(',');
                    List<Location> locations = new List<Location>();

                    foreach (var code in objectsCode)
                    {
                        var location = BusinessDomain.DataAccessProvider.GetLocationByCode<Location>(code);
                        if (location == null)
                        {
                            throw new Exception(Translator.GetString("Location code not found") + " " + code);
                        }
                        locations.Add(location);
                    }

                    RootItemAvailabilitySync rootItemAvailabilitySync = new RootItemAvailabilitySync();

                    foreach (Location location in locations)
                    {

                        // One entry is added per location, in the order of the codes, then its
                        // list is filled from GetAllAvailability with the catalog filter.
                        rootItemAvailabilitySync.LocationItemAvailabilities.Add(new LocationItemAvailabilitySync()
                        {
                            objectCode = location.Code,
                            ItemsAvailability = new List<ItemAvailabilitySync>()
                        });

                        List<ItemAvailableRow> availableRows = ConfigurationNeo.DataProviderExtender.GetAllAvailability(location.Id, reportParams.catalog);

                        // Last() is the entry added in this same iteration.
                        rootItemAvailabilitySync.LocationItemAvailabilities.Last().ItemsAvailability = availableRows.Select(r => new ItemAvailabilitySync() { Code = r.GoodCode, Amount = r.Qtty }).ToList();
                    }

                    return JObject.FromObject(rootItemAvailabilitySync).ToString();
                }
                else
                {
                    throw new Exception("Query is empty or null");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(SqlErrorText.Describe(ex));
                Console.WriteLine(query);
                throw;
            }
        }


        /// <summary>
        /// Manage Check Connection.
        /// </summary>
        /// <param name="query">Connection arguments.</param>
        /// <returns>JSON containing the operation status.</returns>
        /// <exception cref="Exception">If there is an aborted execution.</exception>
        public string AsJsonCheckConnection(string query)
        {
            try
            {
                // Always answers ok; the query is printed only if an error occurs.
                return JObject.FromObject(new { status = "ok", message = "Connection successfully" }).ToString();
            }
            catch (Exception ex)
            {
                Console.WriteLine(SqlErrorText.Describe(ex));
                Console.WriteLine(query);
                // The failure is wrapped in a new Exception carrying only the original message.
                throw new Exception("An error occurred while processing the request. " + ex.Message);
            }
        }

        /// <summary>
        /// Manage Close Operation.
        /// </summary>
        /// <param name="query">Connection arguments.</param>
        /// <returns>JSON containing the operation status.</returns>
        /// <exception cref="Exception">If there is an aborted execution.</exception>
        public string AsJsonCloseOperation(string query)
        {
            try
            {
                // There is no blank-query check here; the parsed date goes straight to
                // SetCloseOperationsDatetime.
                CloseOperationsParamsSync paramCloseOperations = JsonConvert.DeserializeObject<CloseOperationsParamsSync>(query);

                BusinessDomain.SetCloseOperationsDatetime(paramCloseOperations.date);

                return JObject.FromObject(new { status = "ok", message = "Close Operations successfully" }).ToString();
            }
            catch (Exception ex)
            {
                Console.WriteLine(SqlErrorText.Describe(ex));
                Console.WriteLine(query);
                throw;
            }
        }

        /// <summary>
        /// Importa turnos (aperturas y/o cierres) desde nodos.
        /// </summary>
        public string AsJsonImportShifts(string query)
        {
            // Unlike the other entry points, errors are not rethrown. The response carries status
            // "ERROR" and the message.
            var response = new SyncResponse { Status = "OK", Message = string.Empty };

            try
            {
                if (string.IsNullOrWhiteSpace(query))
                    throw new Exception("Query is empty or null");

                ShiftListSync shiftList = JsonConvert.DeserializeObject<ShiftListSync>(query);

                // An empty or absent list answers OK with an empty message.
                if (shiftList == null || shiftList.data == null || shiftList.data.Count == 0)
                    return JsonConvert.SerializeObject(response);

                int created = 0;
                int updated = 0;

                foreach (ShiftSync item in shiftList.data)
                {
                    Location location = Location.GetByCode(item.objectCode);
                    if (location == null)
                        throw new Exception(Translator.GetString("Location code not found") + " " + item.objectCode);

                    // A blank or unknown user code leaves user null, and user 1 is used below.
                    User user = string.IsNullOrWhiteSpace(item.userCode) ? null : User.GetByCode(item.userCode);

                    // Buscar shift por location + hora de apertura (con un segundo de margen)
                    var shifts = BusinessDomain.DataAccessProvider.GetAllShift<Shift>(filterDateBegin: item.DateTimeOpen.Date.AddDays(-1), filterDateEnd: item.DateTimeOpen.Date.AddDays(1));
                    // Candidates are read from the day before to the day after the opening date. A
                    // stored shift at the same location that opened less than one second apart is
                    // the same shift. Example: a stored 08:00:00.4 matches an incoming 08:00:01.2
                    // (0.8 s apart) but not 08:00:01.5.
                    Shift existingShift = shifts.FirstOrDefault(s => s != null && s.LocationId == location.Id && Math.Abs((s.DateTimeOpen - item.DateTimeOpen).TotalSeconds) < 1);

                    // A new shift keeps the incoming opening time; a matched one keeps its own.
                    Shift shift = existingShift ?? new Shift { DateTimeOpen = item.DateTimeOpen };

                    shift.LocationId = location.Id;
                    shift.DiscountLocationId = location.Id;
                    shift.UserId = user != null ? user.Id : 1;
                    shift.DateTimeClose = item.DateTimeClose;
                    shift.TotalOpen = item.TotalOpen;
                    shift.TotalFinal = item.TotalFinal;
                    shift.TotalWithdrawal = item.TotalWithdrawal;
                    shift.DiffClose = item.DiffClose;
                    shift.Description = item.Description ?? string.Empty;
                    shift.Details = item.Details ?? string.Empty;
                    shift.Status = (ShiftStatus)item.Status;

                    // Each shift is committed on its own, with no transaction around the loop, so
                    // shifts saved before a failing one stay saved while the response reports the
                    // error.
                    shift.CommitChanges();

                    if (existingShift == null)
                        created++;
                    else
                        updated++;
                }

                // The message counts created and updated shifts; a call that fails partway reports
                // only the error.
                response.Message = created + " nuevos, " + updated + " actualizados";
            }
            catch (Exception ex)
            {
                Console.WriteLine(SqlErrorText.Describe(ex));
                response.Status = "ERROR";
                response.Message = ex.Message;
            }

            return JsonConvert.SerializeObject(response);
        }

        /// <summary>
        /// Cierra un turno existente.
        /// </summary>
        public void CloseShift(string query)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(query))
                {
                    var closeShiftParams = JsonConvert.DeserializeObject<CloseShiftParamsSync>(query);

                    Location nodeLocation = Location.GetByCode(closeShiftParams.objectCode);
                    if (nodeLocation != null)
                    {
                        // A new closed shift is created every time; no stored shift is updated.
                        var newShift = new Shift();
                        newShift.LocationId = nodeLocation.Id;
                        newShift.DiscountLocationId = nodeLocation.Id;
                        newShift.Status = ShiftStatus.Close;

                        User nodeUser = User.GetByCode(closeShiftParams.userCode);

                        if (nodeUser == null)
                        {
                            newShift.UserId = 1;
                        }
                        else
                        {
                            newShift.UserId = nodeUser.Id;
                        }

                        // The new shift opens when the last shift of the location closed, or at
                        // DateTime.MinValue when there is none.
                        Shift lastShift = Shift.GetLastShiftByLocationId(nodeLocation.Id);

                        if (lastShift == null)
                        {
                            newShift.DateTimeOpen = DateTime.MinValue;
                            newShift.DateTimeClose = closeShiftParams.datetime;
                        }
                        else
                        {
                            newShift.DateTimeOpen = lastShift.DateTimeClose;
                            newShift.DateTimeClose = closeShiftParams.datetime;
                        }

                        newShift.CommitChanges();
                    }
                    else
                    {
                        throw new Exception(Translator.GetString("Location code not found") + " " + closeShiftParams.objectCode);
                    }
                }
                else
                {
                    throw new Exception("Query is empty or null");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(SqlErrorText.Describe(ex));
                Console.WriteLine(query);
                throw;
            }
        }

        /// <summary>
        /// There is no try and no blank check. The method returns, in the order asked and with
        /// repeats kept, each id for which OperationNoteExistsInLastDays finds nothing in the last
        /// 15 days.
        /// </summary>
        public List<string> CheckDocumentsIds(string query)
        {
            var paramsCheckDocumentsIds = JsonConvert.DeserializeObject<CheckDocumentsIdsParamsSync>(query);
            var result = new List<string>();

            foreach (string docId in paramsCheckDocumentsIds.idsToCheck)
            {
                if (!BusinessDomain.DataAccessProvider.OperationNoteExistsInLastDays(docId, 15))
                {
                    result.Add(docId);
                }
            }

            return result;
        }

        /// <summary>
        /// Resolves the payment type of a charge: by its name, then by the base
        /// type its payment method names, and otherwise a new payment type is
        /// created under the name it came with.
        /// </summary>
        private static PaymentType ResolverTipoDePago(PaymentSync paymt, long userId, HashSet<string> tiposDePagoTraducidos)
        {
            // An exact lookup by name comes first, and a hit ends the search.
            PaymentType dbPaymt = PaymentType.GetByName(paymt.PaymentTypeName);

            if (dbPaymt != null)
                return dbPaymt;

            int metodoPago;
            // PaymentMethod is parsed as an integer with the invariant culture; a value that is
            // not numeric means no method.
            bool hayMetodoPago = int.TryParse(paymt.PaymentMethod, System.Globalization.NumberStyles.Integer, CultureInfo.InvariantCulture, out metodoPago);

            /* A name not known here is resolved by the base type the station meant. */
            if (hayMetodoPago)
                dbPaymt = PaymentType.GetAll().FirstOrDefault(p => (int)p.BaseType == metodoPago);

            if (dbPaymt != null)
            {
                // The set makes the entry appear once per received name per batch, and a null name
                // counts as an empty string.
                if (tiposDePagoTraducidos.Add(paymt.PaymentTypeName ?? string.Empty))
                    ApplicationLogEntry.AddNew(
                        "Sync: tipo de pago resuelto por metodo",
                        userId,
                        "recibido=" + paymt.PaymentTypeName + "; usado=" + dbPaymt.Name);
                return dbPaymt;
            }

            /* A payment type that does not exist here yet is created, named after
             * the one it came in as and with the method the station sent. */
            if (!string.IsNullOrWhiteSpace(paymt.PaymentTypeName))
            {
                // The new type's BaseType comes from the method, or Cash when none could be
                // parsed.
                dbPaymt = new PaymentType()
                {
                    Name = paymt.PaymentTypeName,
                    BaseType = (BasePaymentType)(hayMetodoPago ? metodoPago : (int)BasePaymentType.Cash)
                };
                dbPaymt.CommitChanges();
                ApplicationLogEntry.AddNew(
                    "Sync: tipo de pago creado",
                    userId,
                    "nombre=" + paymt.PaymentTypeName + "; metodo=" + paymt.PaymentMethod);
                return dbPaymt;
            }

            // Reached only when no name and no matching base type came in; the batch is abandoned.
            throw new Exception(Translator.GetString("Payment type not found") + " " + paymt.PaymentTypeName);
        }

        /// <summary>
        /// Resolves the currency of a charge by its name. A currency not held here does not refuse the sale: the payment is stored in base currency, and the missing currency is logged once per batch.
        /// </summary>
        private static Currency ResolveCurrency(string currencyName, long userId, HashSet<string> currenciesNotFound)
        {
            // A blank name returns null without logging, which means base currency.
            if (string.IsNullOrWhiteSpace(currencyName))
                return null;

            Currency cur = Currency.GetByName(currencyName);

            // The set's Add returns false for a repeated name, so a currency is logged once per
            // batch.
            if (cur == null && currenciesNotFound.Add(currencyName))
            {
                ApplicationLogEntry.AddNew(
                    "Sync: payment currency not found",
                    userId,
                    "received=" + currencyName + "; the payment is stored in base currency");
            }

            return cur;
        }

        /// <summary>
        /// Stores one charge-mode payment for an operation that already has its Id and, when the
        /// current shift profile asks for it, a matching cash-desk entry. A sign of 1 or -1 marks
        /// the direction of the money.
        /// </summary>
        private static void RegistrarCobroImportado(Operation oper, PaymentType dbPaymt, double importe, int sign, string desc, Currency currency = null, double receivedRate = 0)
        {
            var pay = new Payment()
            {
                TypeId = dbPaymt.Id,
                Date = oper.Date,
                TimeStamp = oper.TimeStamp,
                Quantity = importe,
                Mode = PaymentMode.Charge,
                LocationId = oper.LocationId,
                UserId = oper.UserId,
                Sign = sign,
                OperationType = (int)oper.OperationType,
                PartnerId = oper.PartnerId,
                OperationId = oper.Id,
                ShiftId = 0
            };

            // Currency fields are set only when a currency was resolved. A positive received rate
            // wins over PaymentCurrency.Rate.
            if (currency != null)
            {
                pay.CurrencyId = currency.Id;
                pay.CurrencyName = currency.Name;
                pay.CurrencyRate = receivedRate > 0 ? receivedRate : PaymentCurrency.Rate(currency);
            }

            pay.CommitChanges(false);

            // A cash-desk entry is written when the profile says non-cash payments reach the
            // cashbook, or when the type's base is CashInHome.
            if (ShiftSettingsGlobalDB.CurrentProfile().NonCashPaymentsReachCashbook || pay.Type.BaseType == BasePaymentType.CashInHome)
            {
                // The cash-desk location comes from CashbookRegisterFor, given the payment type
                // and location.
                var cbKey = ShiftSettingsGlobalDB.CurrentProfile().CashbookRegisterFor(pay.TypeId, pay.LocationId);
                // TurnoverType is ChargePayment for a sign of 1 and ReturnPayment otherwise;
                // DescriptionTemplate takes the format with its {0} and {1}.
                var cbEntry = new CashBookEntry()
                {
                    Amount = pay.Quantity,
                    OperationNumber = oper.Id,
                    PartnerName = oper.PartnerName,
                    TurnoverType = sign == 1 ? TurnoverType.ChargePayment : TurnoverType.ReturnPayment,
                    DescriptionTemplate = desc,
                    LocationId = cbKey,
                    UserId = pay.UserId,
                    ShiftId = 0
                };

                cbEntry.CommitChanges();
            }
        }

        /// <summary>
        /// Adds to a sale already stored here the charges that did arrive afterwards.
        /// Matched by the sale number in the store and, when known, by its own date.
        /// Returns whether any charge was added.
        /// </summary>
        private bool CompletarCobrosDeVentaYaGuardada(Location ubicacion, OperationSync venta, DateTime? fecha, HashSet<string> tiposDePagoTraducidos, HashSet<string> currenciesNotFound)
        {
            // No payments means nothing to add, so false is returned.
            if (venta.Payments == null || venta.Payments.Count == 0)
                return false;

            var parametros = new List<Warehouse.Data.DbParam>
                {
                    new Warehouse.Data.DbParam("ubicacion", ubicacion.Id),
                    new Warehouse.Data.DbParam("venta", (int)OperationType.Sale),
                    new Warehouse.Data.DbParam("numero", venta.Acct)
                };

            // The date filter is added only when the caller could trust the ticket's date.
            if (fecha.HasValue)
                parametros.Add(new Warehouse.Data.DbParam("fecha", fecha.Value.Date));
            /* Among two sales sharing their number the one of the
             * same cashier is preferred, then the latest one. */
            parametros.Add(new Warehouse.Data.DbParam("cashier", User.GetByCode(venta.UserCode)?.Id ?? 0L));

            // Only the sale's Acct is read. The ordering picks the same cashier first, then the
            // highest Acct; an unknown user code gives 0 and falls back to the highest Acct.
            // Example: number 57 held by Acct 900 from cashier X and Acct 905 from Y; a payment
            // from X picks 900.
            long acctOper = BusinessDomain.DataAccessProvider.ExecuteScalar<long>(
                @"SELECT Acct FROM operations
                  WHERE ObjectID = @ubicacion AND OperType = @venta AND SrcDocID = @numero AND Acct > 0"
                + (fecha.HasValue ? " AND DATE(Date) = @fecha" : string.Empty)
                + " ORDER BY CASE WHEN OperatorID = @cashier THEN 0 ELSE 1 END, Acct DESC LIMIT 1",
                parametros.ToArray());

            // No matching sale means nothing to add, so false is returned.
            if (acctOper <= 0)
                return false;

            Sale ventaGuardada = Sale<SaleDetail>.GetById(acctOper);

            if (ventaGuardada == null)
                return false;

            /* The charges the stored sale already has, per payment type. */
            var acumulado = Payment.GetForOperation(ventaGuardada, PaymentMode.Charge)
                .Select(p => new CobroPorTipo(p.TypeId, p.Quantity)).ToList();

            /* The charges are added in the currency they were paid in, with the
             * rate the station reported for that payment. */
            string msgPaymentFormat = Translator.GetString("Sale No. {0}, {1}");
            // Maps built while resolving the incoming payments: type by Id, currency by Id, and
            // rate by currency, plus the type and currency pair of each payment.
            Dictionary<long, PaymentType> tipoDePagoPorId = new Dictionary<long, PaymentType>();
            List<CobroPorTipo> faltantesConTipo = new List<CobroPorTipo>();
            Dictionary<long, Currency> monedaPorId = new Dictionary<long, Currency>();
            Dictionary<long, double> tasaPorMoneda = new Dictionary<long, double>();
            var destinoDeCobro = new List<(long TypeId, long CurrencyId)>();

            foreach (PaymentSync paymt in venta.Payments)
            {
                // Payments are resolved under the stored sale's user, which is also used for the
                // log entries.
                PaymentType dbPaymt = ResolverTipoDePago(paymt, ventaGuardada.UserId, tiposDePagoTraducidos);
                tipoDePagoPorId[dbPaymt.Id] = dbPaymt;
                faltantesConTipo.Add(new CobroPorTipo(dbPaymt.Id, paymt.AmountTotal));
                Currency cur = ResolveCurrency(paymt.CurrencyName, ventaGuardada.UserId, currenciesNotFound);
                // Currency id 0 stands for base currency, and nothing is stored for it in the two
                // currency maps.
                long idMoneda = cur?.Id ?? 0;
                destinoDeCobro.Add((dbPaymt.Id, idMoneda));

                if (cur != null)
                {
                    monedaPorId[idMoneda] = cur;
                    // When several payments share a currency, the last one's rate is kept.
                    tasaPorMoneda[idMoneda] = paymt.CurrencyRate;
                }
            }

            /* Each payment type is added in a single currency. */
            var monedaDelTipo = CobrosTardios.SingleCurrencyPerType(destinoDeCobro);
            // CobrosTardios.Faltantes works from the stored and the incoming amounts per type with
            // a tolerance of 0.005. An empty result means nothing is added and false is returned.
            var faltantesAgrupados = CobrosTardios.Faltantes(acumulado, faltantesConTipo, 0.005);
            if (faltantesAgrupados.Count == 0)
                return false;

            foreach (var falta in faltantesAgrupados)
            {
                // A type with no currency entry gives 0, and then a null currency and a rate of 0,
                // so the charge is stored in base currency.
                long idMoneda = monedaDelTipo.GetValueOrDefault(falta.TipoId);
                // Late charges are always stored with a sign of 1 and the sale's description
                // format.
                RegistrarCobroImportado(
                    ventaGuardada,
                    tipoDePagoPorId[falta.TipoId],
                    falta.Importe,
                    1,
                    msgPaymentFormat,
                    monedaPorId.GetValueOrDefault(idMoneda),
                    tasaPorMoneda.GetValueOrDefault(idMoneda));
                // One entry per added charge, with both numbers, the type and the amount to two
                // decimals.
                ApplicationLogEntry.AddNew(
                    "Sync: cobro tardio anadido a una venta ya guardada",
                    ventaGuardada.UserId,
                    "ubicacion=" + ubicacion.Name + "; numero=" + venta.Acct
                    + "; aqui=" + acctOper + "; tipo=" + tipoDePagoPorId[falta.TipoId].Name
                    + "; importe=" + falta.Importe.ToString("0.00", CultureInfo.InvariantCulture));
            }

            return true;
        }

        /// <summary>
        /// Avisa en el registro de aplicación de que un número de ticket ya existe
        /// aquí y el documento se guarda como nuevo: de otra caja el mismo día, de la
        /// misma caja en otro momento del día, o con otra fecha.
        /// </summary>
        private static void AvisarDeChoqueDeNumeracion(Location ubicacion, OperationSync documento, DateTime fecha, NumberCollision collision)
        {
            // A failure while logging is only printed, so the import goes on and the document is
            // still saved.
            try
            {
                string texto;
                string detalle;
                switch (collision)
                {
                    case NumberCollision.SameDayOtherCashier:
                        texto = "Sync: number " + documento.Acct + " already exists from another cashier on the same day";
                        detalle = "; cashier=" + documento.UserCode + "; dos cajas comparten ubicacion y han chocado de correlativo";
                        break;
                    case NumberCollision.SameDayOtherMoment:
                        texto = "Sync: number " + documento.Acct + " already exists from the same cashier at another time of the same day";
                        detalle = "; cashier=" + documento.UserCode + "; issued=" + documento.DateIssued.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + "; the terminal's counter started over within the day";
                        break;
                    default:
                        texto = "Sync: el numero " + documento.Acct + " ya existe con otra fecha";
                        detalle = "; dos cajas comparten ubicacion y han chocado de correlativo";
                        break;
                }

                string contexto = "ubicacion=" + ubicacion.Name + "; numero=" + documento.Acct
                    + "; fecha=" + fecha.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                    + detalle
                    + "; se guarda como documento nuevo";
                // Logged under the logged user, with the location, number, compared day and the
                // collision detail.
                ApplicationLogEntry.AddNew(texto, BusinessDomain.LoggedUser.Id, contexto);
            }
            catch (Exception ex)
            {
                Console.WriteLine("No se pudo avisar del choque de numeracion: " + ex.Message);
            }
        }

        // How many times each ticket that arrives short has been turned away, and when last.
        private static readonly ConcurrentDictionary<string, (int Total, DateTime Ultima)> RechazosPorTicket = new ConcurrentDictionary<string, (int Total, DateTime Ultima)>();

        /// <summary>
        /// A sale whose payments do not match its goods is turned away and logged,
        /// up to RechazosAntesDeGuardarIgual times; after that it is saved as it
        /// comes and logged for review.
        /// </summary>
        private bool SeDescartaPorLlegarAMedias(Location ubicacion, OperationSync venta)
        {
            double faltante;
            // Whether prices include VAT decides how the goods amount is computed.
            bool conIva = BusinessDomain.AppConfiguration.VATIncluded;

            // A sale that balances clears its counter, so a later mismatch starts again at one.
            if (!TicketsAMedias.LlegaAMedias(venta.Items, venta.Payments, conIva, out faltante))
            {
                RechazosPorTicket.TryRemove(ClaveDeTicket(ubicacion.Id, venta.Acct), out _);
                return false;
            }

            // Old counters are pruned before a new one may be added.
            PodarRechazosViejos();

            string clave = ClaveDeTicket(ubicacion.Id, venta.Acct);
            // AddOrUpdate raises the counter for this ticket and stamps the time, starting at 1.
            var rechazo = RechazosPorTicket.AddOrUpdate(clave,
                _ => (1, DateTime.Now),
                (_, previo) => (previo.Total + 1, DateTime.Now));

            // The goods amount and the paid amount appear in the log only; the decision rests on
            // LlegaAMedias above.
            double mercancia = TicketsAMedias.AmountWithVat(venta.Items, conIva);
            double cobrado = venta.Payments == null ? 0 : venta.Payments.Sum(p => p.AmountTotal);
            string contexto = "ubicacion=" + ubicacion.Name + "; numero=" + venta.Acct
                + "; mercancia=" + mercancia.ToString("0.00", CultureInfo.InvariantCulture)
                + "; cobrado=" + cobrado.ToString("0.00", CultureInfo.InvariantCulture)
                + "; diferencia=" + faltante.ToString("0.00", CultureInfo.InvariantCulture);

            // The first three arrivals are turned away. Example: Totals 1, 2 and 3 are not above
            // 3, so the sale is refused; the fourth arrival gives 4 > 3, so it is saved as it
            // comes and the counter is removed.
            if (rechazo.Total > RechazosAntesDeGuardarIgual)
            {
                RechazosPorTicket.TryRemove(clave, out _);
                ApplicationLogEntry.AddNew(
                    "Sync: el ticket " + venta.Acct + " sigue sin cuadrar tras " + RechazosAntesDeGuardarIgual + " reenvios, se guarda como viene",
                    BusinessDomain.LoggedUser.Id,
                    contexto + "; revisar a mano");
                return false;
            }

            // The attempt number is logged, so the log shows how close the ticket is to being
            // saved as it comes.
            ApplicationLogEntry.AddNew(
                "Sync: el ticket " + venta.Acct + " llega a medias, no se guarda",
                BusinessDomain.LoggedUser.Id,
                contexto + "; intento=" + rechazo.Total);
            return true;
        }

        /// <summary>
        /// Fills in the VAT of lines that arrive without it, from the item's VAT group, or zero when the item has none.
        /// </summary>
        private static void FillMissingLineVat(OperationSync document)
        {
            // A document without lines is left as it is.
            if (document.Items == null)
                return;

            foreach (ItemDetailSync detail in document.Items)
            {
                // Lines that already carry both values are left untouched; a line missing either
                // value is completed.
                if (detail.VatOut != null && detail.VatIn != null)
                    continue;

                // The item is looked up by code, and a blank code or unknown item gives no group.
                VATGroup vatGroup = string.IsNullOrWhiteSpace(detail.ItemCode) ? null : Item.GetByCode(detail.ItemCode, false)?.GetVATGroup();

                // Without a group, any missing value becomes 0 and the values already present are
                // kept.
                if (vatGroup == null)
                {
                    if (detail.VatOut == null)
                        detail.VatOut = 0;
                    if (detail.VatIn == null)
                        detail.VatIn = 0;
                    continue;
                }

                // A throwaway SaleDetail with the line's prices and the item's group computes both
                // VAT values through VATEvaluate.
                var calculator = new SaleDetail() { VatGroup = vatGroup, PriceOut = detail.Price, PriceIn = detail.PriceIn };

                calculator.VATEvaluate();

                // Only the missing value is taken from the calculation; a value that came with the
                // line is kept.
                if (detail.VatOut == null)
                    detail.VatOut = calculator.VATOut;

                if (detail.VatIn == null)
                    detail.VatIn = calculator.VATIn;
            }
        }

        private static string ClaveDeTicket(long ubicacionId, long acct)
        {
            // Joins location id and number with a colon: location 4 and number 1207 give "4:1207".
            return ubicacionId + ":" + acct;
        }

        private static void PodarRechazosViejos()
        {
            // Nothing is pruned while fewer than 1000 tickets are being tracked.
            if (RechazosPorTicket.Count < 1000)
                return;

            // Tickets last touched more than 24 hours ago are dropped, working over a snapshot
            // taken with ToArray.
            var caducados = DateTime.Now.AddHours(-24);
            foreach (var entrada in RechazosPorTicket.ToArray())
                if (entrada.Value.Ultima < caducados)
                    RechazosPorTicket.TryRemove(entrada.Key, out _);
        }

        /// <summary>
        /// Último aviso dado por ubicación de los tickets que el punto de venta dice
        /// tener y aquí no están; el mismo aviso no se repite.
        /// </summary>
        private static readonly ConcurrentDictionary<long, string> UltimoAvisoDeFaltantes = new ConcurrentDictionary<long, string>();

        /// <summary>
        /// Returns which of the ticket numbers the station asks about are not stored
        /// here as sales of its location, and logs those and the tickets saved short.
        /// </summary>
        public List<long> CheckTickets(string query)
        {
            // A null document or empty list returns an empty result before the location is
            // checked.
            var paramsCheckTickets = JsonConvert.DeserializeObject<CheckTicketsParamsSync>(query);

            if (paramsCheckTickets?.ticketNumbers == null || paramsCheckTickets.ticketNumbers.Count == 0)
                return new List<long>();

            Location ubicacion = Location.GetByCode(paramsCheckTickets.objectCode);

            if (ubicacion == null)
                throw new Exception(Translator.GetString("Location code not found") + " " + paramsCheckTickets.objectCode);

            // Numbers that are zero or negative are dropped, and repeats are removed.
            var preguntados = paramsCheckTickets.ticketNumbers.Where(n => n > 0).Distinct().ToList();

            if (preguntados.Count == 0)
                return new List<long>();

            var venta = (int)OperationType.Sale;

            /* Busca en la tabla de ventas, no en payments: un ticket guardado sin
             * pago ya es una venta. */
            var desde = CheckTicketsWindowStart(DateTime.Today);
            // The IN list is built from the long values themselves. The query counts stored sales
            // per number at this location from the start of the window onward.
            var existentes = BusinessDomain.DataAccessProvider.ExecuteDictionary<long, long>(
                @"SELECT SrcDocID, COUNT(*) FROM operations
                      WHERE ObjectID = @ubicacion AND OperType = @venta
                        AND SrcDocID IN (" + string.Join(",", preguntados) + @")
                        AND Date >= @desde
                      GROUP BY SrcDocID",
                new Warehouse.Data.DbParam("ubicacion", ubicacion.Id),
                new Warehouse.Data.DbParam("venta", venta),
                new Warehouse.Data.DbParam("desde", desde));

            // The missing numbers come back sorted ascending.
            var faltan = preguntados.Where(n => !existentes.ContainsKey(n)).OrderBy(n => n).ToList();

            // Both warnings run after the lookup, and their failures are only printed, so the
            // answer is still returned.
            AvisarDeLoQueFalta(ubicacion, faltan);
            AvisarDeLosQueEstanAMedias(ubicacion, preguntados);

            return faltan;
        }

        /// <summary>
        /// The first day ticket numbers are looked up on: CheckTicketsWindowDays
        /// before today.
        /// </summary>
        internal static DateTime CheckTicketsWindowStart(DateTime today)
        {
            // The time of day is dropped before subtracting, so a call at 15:30 gives midnight
            // eight days earlier.
            return today.Date.AddDays(-CheckTicketsWindowDays);
        }

        /// <summary>
        /// Último aviso dado por ubicación de los tickets guardados a medias: aquellos
        /// cuyo cobro supera la mercancía en más de la tolerancia.
        /// </summary>
        private static readonly ConcurrentDictionary<long, string> UltimoAvisoDeAMedias = new ConcurrentDictionary<long, string>();

        /// <summary>
        /// Logs the sales among the asked numbers whose stored charges exceed their goods by more
        /// than 1.0, at most once for each distinct set per location.
        /// </summary>
        private void AvisarDeLosQueEstanAMedias(Location ubicacion, List<long> preguntados)
        {
            try
            {
                /* The same set of tickets is warned of only once; a change in it
                 * is warned of again. */
                var preguntadosLigados = string.Join(",", preguntados);
                // For each sale (number and Acct), goods are summed as quantity times price,
                // adding VATOut when prices exclude VAT. Charges are summed as quantity times sign
                // over payments with mode 1. Rows whose charges exceed goods by more than the
                // tolerance are returned.
                var aMedias = BusinessDomain.DataAccessProvider.ExecuteDictionary<long, double>(
                    @"SELECT v.SrcDocID, ROUND(c.cobro - v.mercancia, 2) AS diferencia
                          FROM (SELECT SrcDocID, Acct, SUM(Qtty * (PriceOut" + (BusinessDomain.AppConfiguration.VATIncluded ? string.Empty : " + VATOut") + @")) AS mercancia
                                  FROM operations
                                 WHERE ObjectID = @ubicacion AND OperType = @venta
                                   AND SrcDocID IN (" + preguntadosLigados + @")
                                   AND Date >= @desde
                                 GROUP BY SrcDocID, Acct) v
                          JOIN (SELECT Acct, SUM(Qtty * Sign) AS cobro
                                  FROM payments
                                 WHERE ObjectID = @ubicacion AND OperType = @venta AND `Mode` = 1
                                   AND Acct IN (SELECT Acct FROM operations
                                                 WHERE ObjectID = @ubicacion AND OperType = @venta
                                                   AND SrcDocID IN (" + preguntadosLigados + @")
                                                   AND Date >= @desde)
                                 GROUP BY Acct) c ON c.Acct = v.Acct
                         WHERE c.cobro - v.mercancia > @tolerancia
                         ORDER BY v.SrcDocID",
                    new Warehouse.Data.DbParam("ubicacion", ubicacion.Id),
                    new Warehouse.Data.DbParam("venta", (int)OperationType.Sale),
                    new Warehouse.Data.DbParam("tolerancia", 1.0),
                    new Warehouse.Data.DbParam("desde", CheckTicketsWindowStart(DateTime.Today)));

                // The warning state is the comma list of flagged numbers.
                var estado = string.Join(",", aMedias.Keys);
                string avisado;

                // An unchanged set is not logged again.
                if (UltimoAvisoDeAMedias.TryGetValue(ubicacion.Id, out avisado) && avisado == estado)
                    return;

                // The state is stored even when it is empty, so a set that reappears later is
                // logged again.
                UltimoAvisoDeAMedias[ubicacion.Id] = estado;

                if (aMedias.Count == 0)
                    return;

                // The shortfall is the sum of the differences. Example: differences of 3.50 and
                // 12.00 log 15.50.
                double pendiente = aMedias.Values.Sum();
                ApplicationLogEntry.AddNew(
                    "Sync: hay " + aMedias.Count + (aMedias.Count == 1 ? " ticket guardado a medias" : " tickets guardados a medias"),
                    BusinessDomain.LoggedUser.Id,
                    "ubicacion=" + ubicacion.Name + "; falta mercancia por " + pendiente.ToString("0.00", CultureInfo.InvariantCulture)
                    + "; numeros=" + string.Join(", ", aMedias.Select(d => d.Key + " (" + d.Value.ToString("0.00", CultureInfo.InvariantCulture) + ")")));
            }
            catch (Exception ex)
            {
                Console.WriteLine("No se pudo revisar los tickets a medias: " + ex.Message);
            }
        }

        private void AvisarDeLoQueFalta(Location ubicacion, List<long> faltan)
        {
            try
            {
                // The state is the comma list of missing numbers, sorted by the caller, so the
                // same set always gives the same text.
                var faltanLigados = string.Join(",", faltan);
                string avisado;

                // The same missing set for the same location is logged once.
                if (UltimoAvisoDeFaltantes.TryGetValue(ubicacion.Id, out avisado) && avisado == faltanLigados)
                    return;

                UltimoAvisoDeFaltantes[ubicacion.Id] = faltanLigados;

                /* A clean answer clears the last warning too, so that a gap which
                 * comes back later is warned of again. */
                if (faltan.Count == 0)
                    return;

                ApplicationLogEntry.AddNew(
                    "Sync: el punto de venta tiene " + faltan.Count + (faltan.Count == 1 ? " ticket" : " tickets") + " que aqui faltan",
                    BusinessDomain.LoggedUser.Id,
                    "ubicacion=" + ubicacion.Name + "; numeros=" + string.Join(", ", faltan));
            }
            catch (Exception ex)
            {
                Console.WriteLine("No se pudo avisar de los tickets que faltan: " + ex.Message);
            }
        }

        /// <summary>
        /// Hoja del catálogo de una mercancía: la del último grupo de su ruta
        /// ('|' separa los grupos de la ruta), y la propia ruta si no lleva '|'.
        /// </summary>
        private static string HojaDeGrupo(string category)
        {
            if (string.IsNullOrWhiteSpace(category))
                return string.Empty;

            // Empty segments are dropped, and the last remaining one is trimmed. Example:
            // "Food|Drinks" gives "Drinks", "Drinks" gives "Drinks", and "Food| " gives "".
            string[] partes = category.Split('|', StringSplitOptions.RemoveEmptyEntries);
            return partes.Length == 0 ? string.Empty : partes[partes.Length - 1].Trim();
        }

        private ItemsGroup GetOrCreateItemsGroup(string groupName)
        {
            // Each non-empty segment of the '|' path is looked up or created by name alone, with
            // no link between segments in this code, and the group of the last segment is
            // returned. Example: "A||B" handles A, then B, and returns B. A name with no non-empty
            // segment returns null.
            var groupNames = groupName.Split('|');
            ItemsGroup itemsGroup = null;

            foreach (string group in groupNames)
            {
                if (!string.IsNullOrEmpty(group))
                    itemsGroup = GetOrCreateItemsGroupPart(group);
            }

            return itemsGroup;
        }

        private ItemsGroup GetOrCreateItemsGroupPart(string groupName)
        {
            // Groups are found by name; a missing one is created with the same text as Name and
            // Name2.
            var existingGroup = ItemsGroup.GetByName(groupName);

            if (existingGroup == null)
            {
                if (string.IsNullOrEmpty(groupName))
                    return ItemsGroup.GetById(1);

                existingGroup = new ItemsGroup
                {
                    Name = groupName,
                    Name2 = groupName
                };
                existingGroup.CommitChanges();
            }

            return existingGroup;
        }

        private PartnersGroup GetOrCreatePartnersGroup(string groupName)
        {
            // Same segment rule as for item groups, applied to partner groups.
            var groupNames = groupName.Split('|');
            PartnersGroup partnersGroup = null;

            foreach (string group in groupNames)
            {
                if (!string.IsNullOrEmpty(group))
                    partnersGroup = GetOrCreatePartnersGroupPart(group);
            }

            return partnersGroup;
        }

        private PartnersGroup GetOrCreatePartnersGroupPart(string groupName)
        {
            PartnersGroup existingGroup = PartnersGroup.GetByName(groupName);

            if (existingGroup == null)
            {
                if (string.IsNullOrEmpty(groupName))
                    return PartnersGroup.GetById(1);

                existingGroup = new PartnersGroup
                {
                    Name = groupName,
                    Name2 = groupName
                };
                existingGroup.CommitChanges();
            }

            return existingGroup;
        }

        private static UsersGroup GetOrCreateUsersGroup(string groupName)
        {
            // Same segment rule as for item groups, applied to user groups.
            var groupNames = groupName.Split('|');
            UsersGroup usersGroup = null;

            foreach (string group in groupNames)
            {
                if (!string.IsNullOrEmpty(group))
                    usersGroup = GetOrCreateUserGroupPart(group);
            }

            return usersGroup;
        }

        private static UsersGroup GetOrCreateUserGroupPart(string groupName)
        {
            UsersGroup existingGroup = UsersGroup.GetByName(groupName);

            if (existingGroup == null)
            {
                if (string.IsNullOrEmpty(groupName))
                    return UsersGroup.GetById(1);

                existingGroup = new UsersGroup
                {
                    Name = groupName,
                    Name2 = groupName
                };
                existingGroup.CommitChanges();
            }

            return existingGroup;
        }

        private LocationsGroup GetOrCreateLocationsGroup(string groupName)
        {
            // Same segment rule as for item groups, applied to location groups.
            var groupNames = groupName.Split('|');
            LocationsGroup locationsGroup = null;

            foreach (string group in groupNames)
            {
                if (!string.IsNullOrEmpty(group))
                    locationsGroup = GetOrCreateLocationsGroupPart(group);
            }

            return locationsGroup;
        }

        private LocationsGroup GetOrCreateLocationsGroupPart(string groupName)
        {
            LocationsGroup existingGroup = LocationsGroup.GetByName(groupName);

            if (existingGroup == null)
            {
                if (string.IsNullOrEmpty(groupName))
                    return LocationsGroup.GetById(1);

                existingGroup = new LocationsGroup
                {
                    Name = groupName,
                    Name2 = groupName
                };
                existingGroup.CommitChanges();
            }

            return existingGroup;
        }

        /* The restrictions a station sends for a user replace the ones stored
         * here; each named one is stored as allowed. */
        private static void ApplyRestrictions(Warehouse.Business.Entities.User user, List<string> names)
        {
            // A null list leaves the stored restrictions untouched, whereas an empty list removes
            // them all.
            if (names == null || user == null || user.Id <= 0)
                return;

            // Every stored restriction of the user is deleted before the new ones are written.
            Warehouse.Business.Entities.UserRestriction.DeleteRestrictions(user.Id);

            // Blank names are dropped and repeats removed with case-sensitive comparison, and each
            // remaining name is stored as allowed.
            foreach (string name in names.Where(n => !string.IsNullOrWhiteSpace(n)).Distinct())
                new Warehouse.Business.Entities.UserRestriction(user.Id, name, Warehouse.Business.Entities.UserRestrictionState.Allow).CommitChanges();
        }
    }
}
