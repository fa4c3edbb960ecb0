using System;
using System.Globalization;
using System.Linq;
using System.Text;

using Warehouse.Business.Entities;

namespace ValtaTro.Sync;

/// <summary>
/// The oldest terminal build allowed to talk to this server. The version itself
/// lives in the ConfigEntry <c>ValtaTroMinVersion</c>; the terminal's own notes on
/// what it was last warned about live in CustomConfig.
/// </summary>
public static class MinimumTerminalVersion
{
	public const string VersionKey = "ValtaTroMinVersion";

	/// <summary>
	/// Whether an out-of-date terminal is taken out of service.
	/// </summary>
	public const string MandatoryKey = "ValtaTroMinVersionMandatory";

	/// <summary>
	/// When this terminal was last told it had gone out of date. CustomConfig rather
	/// than ConfigEntry for the same reason as <see cref="LicenseGrant"/>.
	/// </summary>
	private const string RemindedKey = "ValtaTroMinVersionReminded";
	private const string MarkCategory = "Kiosk";

	/// <summary>
	/// How often a terminal falling behind is told so again.
	/// </summary>
	public static readonly TimeSpan ReminderEvery = TimeSpan.FromHours(4);

	public sealed class Requirement
	{
		public Requirement(string version, bool mandatory)
		{
			Version = (version ?? string.Empty).Trim();
			Mandatory = mandatory;
		}

		/// <summary>The oldest build accepted - empty means no requirement is in force.</summary>
		public string Version { get; }

		/// <summary>
		/// Whether going below <see cref="Version"/> takes the terminal out of service.
		/// </summary>
		public bool Mandatory { get; }

		public bool Any => Version.Length > 0;
	}

	/// <summary>Whatever the head office last published.</summary>
	public static Requirement Read()
	{
		var entry = ConfigEntry.GetByName(VersionKey, -1L);
		return new Requirement(entry?.Value ?? string.Empty, ConfigEntry.GetBoolValue(MandatoryKey, -1L, false));
	}

	/// <summary>A head office-level change of the requirement.</summary>
	public static void Save(string version, bool mandatory)
	{
		// org-global head-office setting (cross-terminal), not per-POS-workstation
		ConfigEntry.SaveValue(VersionKey, (version ?? string.Empty).Trim(), -1L);
		ConfigEntry.SaveValue(MandatoryKey, mandatory, -1L);
	}

	/// <summary>
	/// Note the requirement this terminal was warned about.
	/// </summary>
	public static void Remember(Requirement requirement)
	{
		WriteMark(VersionKey, requirement.Version);
		WriteMark(MandatoryKey, requirement.Mandatory ? "1" : "0");
	}

	/// <summary>
	/// What this terminal was last warned about, or an empty requirement if it has
	/// never been warned.
	/// </summary>
	public static Requirement Remembered()
	{
		return new Requirement(ReadMark(VersionKey), ReadMark(MandatoryKey) == "1");
	}

	/// <summary>When this terminal last warned its operator, or null if it never has.</summary>
	public static DateTime? LastReminded()
	{
		return DateTime.TryParse(ReadMark(RemindedKey), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var when)
			? when
			: null;
	}

	public static void Reminded(DateTime when)
	{
		WriteMark(RemindedKey, when.ToString("O", CultureInfo.InvariantCulture));
	}

	private static string ReadMark(string key)
	{
		var row = CustomConfig.Get(MarkCategory, MarkCategory, key).FirstOrDefault();
		return row?.Data != null ? Encoding.UTF8.GetString(row.Data) : string.Empty;
	}

	private static void WriteMark(string key, string value)
	{
		var row = CustomConfig.Get(MarkCategory, MarkCategory, key).FirstOrDefault();
		if (row == null || row.Id == 0)
		{
			row = new CustomConfig
			{
				Category = MarkCategory,
				Profile = MarkCategory,
				Key = key,
				SubKey = string.Empty,
				Format = "bin",
				UserId = Warehouse.Business.BusinessDomain.LoggedUser?.Id ?? 1
			};
		}
		row.Data = Encoding.UTF8.GetBytes(value ?? string.Empty);
		row.CommitChanges();
	}

	/// <summary>
	/// Whether <paramref name="installed"/> is lower than <paramref name="minimum"/> -
	/// a dotted number compared part by part, missing parts counting as zero. Either
	/// side unreadable means not below.
	/// </summary>
	public static bool IsBelow(string installed, string minimum)
	{
		int[] installedParts = Parse(installed);
		int[] minimumParts = Parse(minimum);

		if (installedParts.Length == 0 || minimumParts.Length == 0)
		{
			return false;
		}

		for (int index = 0; index < Math.Max(installedParts.Length, minimumParts.Length); index++)
		{
			int a = index < installedParts.Length ? installedParts[index] : 0;
			int b = index < minimumParts.Length ? minimumParts[index] : 0;
			if (a == b)
			{
				continue;
			}

			return a < b;
		}

		return false;
	}

	/// <summary>
	/// Whether a terminal falling behind is due telling again: always when it was
	/// never told, otherwise once <see cref="ReminderEvery"/> has passed.
	/// </summary>
	public static bool ShouldRemind(DateTime? lastWarned, DateTime now)
	{
		return !lastWarned.HasValue || now - lastWarned.Value >= ReminderEvery;
	}

	private static int[] Parse(string version)
	{
		// a non-numeric part ends the parsed numbers rather than throwing
		return (version ?? string.Empty)
			.Split(new[] { '.', '-', '+' }, StringSplitOptions.RemoveEmptyEntries)
			.Select((string part) => int.TryParse(part.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) ? number : -1)
			.TakeWhile((int number) => number >= 0)
			.ToArray();
	}
}
