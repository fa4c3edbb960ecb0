using Warehouse.Data;

namespace Warehouse.Business.Entities
{
    /// <summary>A setting by key, for everyone (user -1) or for one user.</summary>
    public class ConfigEntry
    {
        [DbColumn("ID")] long Id { get; set; }
        [DbColumn("Key")] string Key { get; set; } = string.Empty;
        [DbColumn("Value")] public string Value { get; private set; } = string.Empty;
        [DbColumn("UserID")] long UserId { get; set; } = -1;

        /// <summary>The user's own entry of the key, or else the one for everyone; null when there is neither.</summary>
        public static ConfigEntry GetByName(string key, long userId) =>
            BusinessDomain.DataAccessProvider.ExecuteObject<ConfigEntry>(
                "SELECT * FROM configuration WHERE `Key` = @key AND (UserID = @userId OR UserID = -1) ORDER BY UserID DESC, ID DESC LIMIT 1",
                new DbParam("key", key ?? string.Empty), new DbParam("userId", userId));

        /// <summary>The value as a yes or no ("1"/"0" or "true"/"false"); the fallback when it is missing or neither.</summary>
        public static bool GetBoolValue(string key, long userId, bool fallback)
        {
            var value = GetByName(key, userId)?.Value?.Trim();
            if (value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase))
                return true;
            if (value == "0" || string.Equals(value, "false", StringComparison.OrdinalIgnoreCase))
                return false;
            return fallback;
        }

        /// <summary>Writes the value of the key for that user (-1: everyone), over the one stored before.</summary>
        public static void SaveValue(string key, string value, long userId)
        {
            var provider = BusinessDomain.DataAccessProvider;
            var entry = provider.ExecuteObject<ConfigEntry>("SELECT * FROM configuration WHERE `Key` = @key AND UserID = @userId ORDER BY ID DESC LIMIT 1",
                            new DbParam("key", key ?? string.Empty), new DbParam("userId", userId))
                        ?? new ConfigEntry { Key = key ?? string.Empty, UserId = userId };
            entry.Value = value ?? string.Empty;
            provider.SaveEntity("configuration", entry);
        }

        /// <summary>Writes a yes or no as "1" or "0".</summary>
        public static void SaveValue(string key, bool value, long userId) => SaveValue(key, value ? "1" : "0", userId);
    }
}
