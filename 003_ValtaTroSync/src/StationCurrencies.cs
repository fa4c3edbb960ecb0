using System.Text;
using Warehouse.Business;
using Warehouse.Business.Entities;

namespace ValtaTro.Sync;

/// <summary>
/// Las monedas con las que ESTE terminal puede pagar, elegidas en su
/// Administración.
/// </summary>
/// <remarks>
/// Vacío significa «no se ha elegido ninguna todavía» y entonces pasan todas: una
/// instalación nueva no se ve de golpe sin monedas sin que nadie haya pedido
/// retirarlas. En cuanto se elige al menos una, manda ella: Has y Keep se atienen
/// a ella.
///
/// Se guardan los NOMBRES, sin distinguir mayúsculas, en CustomConfig en formato
/// binario.
/// </remarks>
public static class StationCurrencies
{
    private const string Category = "Kiosk";
    private const string Profile = "Kiosk";
    private const string Key = "cloud.currencies";

    public static IReadOnlyCollection<string> Names()
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in Read().Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var n = item.Trim();
            if (n.Length > 0) set.Add(n);
        }
        return set;
    }

    public static void Save(IEnumerable<string> names)
    {
        var list = (names ?? Enumerable.Empty<string>()).Select(n => (n ?? string.Empty).Trim())
                                                        .Where(n => n.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase);
        Write(string.Join("\n", list));
    }

    /// <summary>¿Pasa el filtro? Sin elegir nada, pasan todas.</summary>
    public static bool Has(string name)
    {
        var chosen = Names();
        return chosen.Count == 0 || chosen.Contains((name ?? string.Empty).Trim());
    }

    /// <summary>Las que pasan el filtro; si el filtro deja a cero, las que llegaron.</summary>
    /// <remarks>
    /// Un filtro que dejara la lista a cero dejaría la máquina sin nada con que
    /// cobrar. Elegir una moneda que no ha llegado no puede ser una forma de
    /// cerrarse a la venta.
    /// </remarks>
    public static IReadOnlyList<T> Keep<T>(IReadOnlyList<T> currencies, Func<T, string> nameOf)
    {
        var kept = currencies.Where(c => Has(nameOf(c))).ToList();
        return kept.Count > 0 ? kept : currencies;
    }

    private static string Read()
    {
        var found = CustomConfig.Get(Category, Profile, Key, string.Empty).FirstOrDefault();
        return found?.Data == null ? string.Empty : Encoding.UTF8.GetString(found.Data);
    }

    private static void Write(string value)
    {
        var mine = CustomConfig.Get(Category, Profile, Key, string.Empty).FirstOrDefault();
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
        mine.CommitChanges();
    }
}
