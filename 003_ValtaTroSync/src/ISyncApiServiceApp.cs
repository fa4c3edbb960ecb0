/*
 * Declares the sync service contract: each member takes a query string, and most answer with JSON
 * text covering users, locations, partners, currencies, items, company, operations, payment types,
 * label templates, availability, connection checks and shifts.
 */
using System.Collections.Generic;

namespace ValtaTro.Sync
{
    public interface ISyncApiServiceApp
    {
        string AsJsonImportExportUsers(string query, bool returnDiff = true);
        string AsJsonImportExportLocations(string query, bool returnDiff = true);
        string AsJsonImportExportPartners(string query, bool returnDiff = true, long sinceTicks = -1, bool trustedSource = false);
        string AsJsonImportExportCurrencies(string query, bool returnDiff = true);
        string AsJsonImportExportItems(string query, bool returnDiff = true);
        string AsJsonImportExportCompany(string query, bool returnDiff = true);
        string AsJsonImportOperations(string query, bool datesToLocalTime = false);
        string AsJsonImportExportPaymentsTypes(string query, bool returnDiff = true);
        string AsJsonImportExportLabelTemplates(string query, bool returnDiff = true);
        /// <summary>
        /// Besides the JSON string, every implementation must assign the out RootOperationsSync on
        /// each return path, as C# requires of out parameters.
        /// </summary>
        string AsJsonExportOperations(string query, out RootOperationsSync result);
        string AsJsonExportAvailable(string query);
        string AsJsonCheckConnection(string query);
        string AsJsonCloseOperation(string query);
        string AsJsonImportAvailable(string query);
        void CloseShift(string query);
        string AsJsonImportShifts(string query);
        /// <summary>
        /// These two return typed lists of identifiers instead of JSON text.
        /// </summary>
        List<string> CheckDocumentsIds(string query);
        List<long> CheckTickets(string query);
    }
}
