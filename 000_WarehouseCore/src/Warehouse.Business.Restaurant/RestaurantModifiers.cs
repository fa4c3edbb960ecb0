using System.Text;
using Newtonsoft.Json;
using Warehouse.Business.Entities;

namespace Warehouse.Business.Restaurant
{
    /// <summary>The kitchen modifiers offered for the items of a group ("without ice", "well done"...); an empty group code offers them for every item.</summary>
    public class RestaurantModifier
    {
        public string GroupCode { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
    }

    /// <summary>The modifiers of the kitchen, kept as JSON in the custom configuration.</summary>
    public static class RestaurantModifiers
    {
        const string Category = "Kiosk";
        const string Key = "restaurant.modifiers";

        public static List<RestaurantModifier> FromJson(string json) =>
            string.IsNullOrWhiteSpace(json) ? new List<RestaurantModifier>() : JsonConvert.DeserializeObject<List<RestaurantModifier>>(json) ?? new List<RestaurantModifier>();

        public static string ToJson(IEnumerable<RestaurantModifier> modifiers) => JsonConvert.SerializeObject(modifiers ?? Enumerable.Empty<RestaurantModifier>());

        public static List<RestaurantModifier> Load()
        {
            var stored = BusinessDomain.DataAccessProvider == null ? null : CustomConfig.Get(Category, Category, Key, string.Empty).FirstOrDefault();
            return stored?.Data == null ? new List<RestaurantModifier>() : FromJson(Encoding.UTF8.GetString(stored.Data));
        }

        public static void Save(List<RestaurantModifier> modifiers)
        {
            var stored = CustomConfig.Get(Category, Category, Key, string.Empty).FirstOrDefault()
                         ?? new CustomConfig { Category = Category, Profile = Category, Key = Key, SubKey = string.Empty, Format = "bin" };
            stored.Data = Encoding.UTF8.GetBytes(ToJson(modifiers));
            stored.CommitChanges();
        }

        /// <summary>The names offered for an item of that group: its group's and the ones for every item, each once.</summary>
        public static IReadOnlyList<string> For(List<RestaurantModifier> modifiers, string groupCode) =>
            (modifiers ?? new List<RestaurantModifier>())
                .Where(m => string.IsNullOrEmpty(m.GroupCode) || string.Equals(m.GroupCode, groupCode ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                .Select(m => m.Name)
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct()
                .ToList();
    }

    /// <summary>
    /// The note of a kitchen line: "[modifier; modifier] free text | change note". The modifiers and
    /// the change note (what changed since the kitchen got the line) read back with <see cref="KdsNote.Parse"/>.
    /// </summary>
    public static class RestaurantNote
    {
        public static string Compose(IEnumerable<string> modifiers, string note, string changeNote)
        {
            var list = (modifiers ?? Enumerable.Empty<string>()).Where(m => !string.IsNullOrWhiteSpace(m)).Select(m => m.Trim()).ToList();
            var text = new StringBuilder();
            if (list.Count > 0)
                text.Append('[').Append(string.Join("; ", list)).Append(']');
            if (!string.IsNullOrWhiteSpace(note))
                text.Append(text.Length > 0 ? " " : string.Empty).Append(note.Trim());
            if (!string.IsNullOrWhiteSpace(changeNote))
                text.Append(" | ").Append(changeNote.Trim());
            return text.ToString().Trim();
        }
    }

    /// <summary>A kitchen line's note read back: its modifiers, its free text and its change note.</summary>
    public class KdsNote
    {
        public IEnumerable<string> Modifiers { get; private set; } = Array.Empty<string>();
        public string Text { get; private set; } = string.Empty;
        public string ChangeNote { get; private set; } = string.Empty;

        public static KdsNote Parse(string note)
        {
            var result = new KdsNote();
            var rest = (note ?? string.Empty).Trim();
            if (rest.StartsWith("[") && rest.IndexOf(']') > 0)
            {
                var end = rest.IndexOf(']');
                result.Modifiers = rest.Substring(1, end - 1).Split(';').Select(m => m.Trim()).Where(m => m.Length > 0).ToList();
                rest = rest.Substring(end + 1).Trim();
            }
            var bar = rest.LastIndexOf(" | ", StringComparison.Ordinal);
            if (rest.StartsWith("| "))
            {
                result.ChangeNote = rest.Substring(2).Trim();
                rest = string.Empty;
            }
            else if (bar >= 0)
            {
                result.ChangeNote = rest.Substring(bar + 3).Trim();
                rest = rest.Substring(0, bar).Trim();
            }
            result.Text = rest;
            return result;
        }
    }
}
