using System;
using System.Globalization;
using System.Linq;
using System.Text;

using Newtonsoft.Json.Linq;

using Warehouse.Business;
using Warehouse.Business.Entities;

namespace ValtaTro.Sync;

/// <summary>
/// What the server last said about this terminal's licence.
/// </summary>
/// <remarks>
/// Stored in CustomConfig rather than ConfigEntry: CustomConfig is a plain
/// category/profile/key/subkey table.
/// </remarks>
public static class LicenseGrant
{
	private const string Category = "Kiosk";
	private const string Profile = "Kiosk";

	/// <summary>
	/// When the server last granted.
	/// </summary>
	public const string GrantKey = "license.grant";

	/// <summary>
	/// What the server last answered.
	/// </summary>
	public const string LicensedKey = "license.granted";

	/// <summary>
	/// The highest server clock the terminal has been shown - it is only ever moved
	/// forward.
	/// </summary>
	public const string ServerClockKey = "license.serverclock";

	/// <summary>
	/// How many days one grant holds.
	/// </summary>
	public const int GrantDays = 30;

	/// <summary>Remember what a sync was told, and the clock it was set against.</summary>
	public static void Record(bool licensed, DateTime serverNow)
	{
		Write(GrantKey, serverNow.Ticks.ToString(CultureInfo.InvariantCulture));
		Write(LicensedKey, licensed ? "1" : "0");
		AnchorClock(serverNow);
	}

	/// <summary>Ratchet the clock marker forward - never back.</summary>
	public static void AnchorClock(DateTime serverNow)
	{
		if (serverNow > ServerClock())
		{
			Write(ServerClockKey, serverNow.Ticks.ToString(CultureInfo.InvariantCulture));
		}
	}

	/// <summary>When the server last granted, or <see cref="DateTime.MinValue"/>.</summary>
	public static DateTime GrantedOn() => ReadTicks(GrantKey);

	/// <summary>What the server last answered - a till never granted reads as licensed.</summary>
	public static bool Licensed() => Read(LicensedKey) != "0";

	/// <summary>The highest server clock ever shown to this terminal, or
	/// <see cref="DateTime.MinValue"/>.</summary>
	public static DateTime ServerClock() => ReadTicks(ServerClockKey);

	/// <summary>
	/// What the server's answer said - anything unreadable reads as a licence.
	/// </summary>
	/// <remarks>
	/// The date, when present, is read as universal time and returned in the
	/// terminal's local time.
	/// </remarks>
	public static (bool Licensed, DateTime? ServerDate) Parse(string json)
	{
		try
		{
			var sentence = JObject.Parse(json ?? "{}");
			var licensed = (bool?)sentence["licensed"] ?? true;

			DateTime? serverDate = null;
			if (DateTime.TryParse(
				sentence["date"]?.ToString(),
				CultureInfo.InvariantCulture,
				DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
				out var parsed))
			{
				serverDate = parsed.ToLocalTime();
			}

			return (licensed, serverDate);
		}
		catch
		{
			return (true, null);
		}
	}

	private static DateTime ReadTicks(string key)
	{
		return long.TryParse(Read(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var ticks) && ticks > 0
			? new DateTime(ticks)
			: DateTime.MinValue;
	}

	private static string Read(string key)
	{
		var row = CustomConfig.Get(Category, Profile, key).FirstOrDefault();
		return row?.Data != null ? Encoding.UTF8.GetString(row.Data) : string.Empty;
	}

	private static void Write(string key, string value)
	{
		var row = CustomConfig.Get(Category, Profile, key).FirstOrDefault();
		if (row == null || row.Id == 0)
		{
			row = new CustomConfig
			{
				Category = Category,
				Profile = Profile,
				Key = key,
				SubKey = string.Empty,
				Format = "bin",
				UserId = BusinessDomain.LoggedUser?.Id ?? 1
			};
		}
		row.Data = Encoding.UTF8.GetBytes(value);
		row.CommitChanges();
	}
}
