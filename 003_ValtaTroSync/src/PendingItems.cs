/*
 * Keeps a list of item codes as newline-separated UTF-8 text in one CustomConfig record under
 * category and profile "Kiosk" and key "items.pending". Every public call rereads that record
 * instead of caching it. Add and Remove rebuild the whole list and pass it to Write, which
 * overwrites the record's Data and commits it.
 */
using System.Text;
using Warehouse.Business;
using Warehouse.Business.Entities;

namespace ValtaTro.Sync;

/// <summary>
/// Códigos de artículos pendientes de enviar, guardados en CustomConfig en
/// formato binario. Se quitan de la lista cuando se confirma su envío.
/// </summary>
public static class PendingItems
{
    private const string Category = "Kiosk";
    private const string Profile = "Kiosk";
    public const string Key = "items.pending";

    /// <summary>
    /// Entries are trimmed and blank lines dropped, then duplicates removed case-sensitively:
    /// "A\n\n A \nB" gives A, B.
    /// </summary>
    public static IReadOnlyList<string> Codes()
        => Read().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                 .Distinct(StringComparer.Ordinal).ToList();

    public static void Add(string code)
    {
        var c = (code ?? string.Empty).Trim();
        // A null, empty or whitespace-only code is ignored and nothing is written.
        if (c.Length == 0) return;
        var all = Codes().ToList();
        // The comparison is case-sensitive, so "a" and "A" are both kept.
        if (all.Contains(c, StringComparer.Ordinal)) return;
        all.Add(c);
        Write(all);
    }

    public static void Remove(IEnumerable<string> sent)
    {
        var gone = new HashSet<string>(sent ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
        // Nothing to remove means no write and no commit.
        if (gone.Count == 0) return;
        Write(Codes().Where(c => !gone.Contains(c)).ToList());
    }

    private static string Read()
    {
        var found = CustomConfig.Get(Category, Profile, Key, string.Empty).FirstOrDefault();
        return found?.Data == null ? string.Empty : Encoding.UTF8.GetString(found.Data);
    }

    private static void Write(IEnumerable<string> codes)
    {
        var value = string.Join("\n", codes);
        var mine = CustomConfig.Get(Category, Profile, Key, string.Empty).FirstOrDefault();
        // A record with Id 0 counts as unsaved, so a new one is built. UserId falls back to 1 when
        // no user is logged in.
        if (mine == null || mine.Id == 0)
        {
            mine = new CustomConfig
            {
                Category = Category, Profile = Profile, Key = Key, SubKey = string.Empty, Format = "bin",
                UserId = BusinessDomain.LoggedUser?.Id ?? 1,
                Data = Encoding.UTF8.GetBytes(value)
            };
        }
        else mine.Data = Encoding.UTF8.GetBytes(value);
        mine.CommitChanges();
    }
}
