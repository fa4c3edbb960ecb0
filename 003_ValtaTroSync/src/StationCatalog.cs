/*
 * Stores the item groups chosen on this machine as comma-separated invariant-culture ids in one
 * CustomConfig record keyed "catalog.groups". SaveGroups normalises the ids and writes them.
 * Groups parses them back into a set, and GroupNames maps that set to group names through
 * ItemsGroup.GetAllFlat. Read and GroupNames catch every exception and return empty, so a failed
 * read looks the same as having chosen no groups. Write does not catch exceptions.
 */
using System.Globalization;
using System.Text;
using Warehouse.Business;
using Warehouse.Business.Entities;

namespace ValtaTro.Sync;

/// <summary>
/// Qué grupos de mercancía ofrece ESTA máquina. Un conjunto de grupos, leído del
/// CustomConfig en formato binario.
/// </summary>
public static class StationCatalog
{
    private const string Category = "Kiosk";
    private const string Profile = "Kiosk";
    private const string Key = "catalog.groups";

    /// <summary>Grupos elegidos. Vacío = toda la mercancía (sin filtrar).</summary>
    public static IReadOnlyCollection<long> Groups()
    {
        var set = new HashSet<long>();
        foreach (var token in Read().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (long.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) && id > 0) set.Add(id);
        return set;
    }

    public static void SaveGroups(IEnumerable<long> groupIds)
    {
        // The saved form is positive, distinct and ascending, so {7, 2, 7, 0} becomes "2,7". A
        // null or empty input saves an empty string, which Groups reads back as the empty,
        // unfiltered set.
        Write(string.Join(",", (groupIds ?? Enumerable.Empty<long>()).Where(id => id > 0).Distinct().OrderBy(id => id)
                                     .Select(id => id.ToString(CultureInfo.InvariantCulture))));
    }

    /// <summary>Nombres de los grupos elegidos, para mostrarlos en Administración.</summary>
    public static IReadOnlyList<string> GroupNames()
    {
        var chosen = Groups();
        // This return skips loading every group when none are chosen.
        if (chosen.Count == 0) return new List<string>();
        try
        {
            // Blank and repeated names are dropped, so this can return fewer entries than Groups
            // has ids.
            return ItemsGroup.GetAllFlat()
                .Where(g => chosen.Contains(g.Id) && !string.IsNullOrWhiteSpace(g.Name))
                .Select(g => g.Name).Distinct().ToList();
        }
        catch (Exception) { return new List<string>(); }
    }

    private static string Read()
    {
        try
        {
            var found = CustomConfig.Get(Category, Profile, Key, string.Empty).FirstOrDefault();
            return found?.Data == null ? string.Empty : Encoding.UTF8.GetString(found.Data);
        }
        catch (Exception) { return string.Empty; }
    }

    private static void Write(string value)
    {
        var mine = CustomConfig.Get(Category, Profile, Key, string.Empty).FirstOrDefault();
        // A record with Id 0 counts as unsaved. UserId falls back to 1 when no user is logged in.
        if (mine == null || mine.Id == 0)
        {
            mine = new CustomConfig
            {
                Category = Category, Profile = Profile, Key = Key, SubKey = string.Empty, Format = "bin",
                UserId = BusinessDomain.LoggedUser?.Id ?? 1,
                Data = Encoding.UTF8.GetBytes(value ?? string.Empty)
            };
        }
        else mine.Data = Encoding.UTF8.GetBytes(value ?? string.Empty);
        // Commit failures propagate to the caller of SaveGroups.
        mine.CommitChanges();
    }
}
