using System;
using System.Text.RegularExpressions;

namespace LorviRio.MgmtTool.Shared.Helpers.Extensions;

/// <summary>
/// Compares firmware version strings such as "1.48a", "1.64" or "2.63z": number by number, letters in alphabetical order,
/// a missing part before an existing one ("1.64" &lt; "1.64a"); null or empty is the lowest version
/// </summary>
public static class VersionStringExtensions
{
	private static readonly Regex Parts = new(@"\d+|[a-zA-Z]+", RegexOptions.Compiled);

	public static int CompareVersion(this string version, string other)
	{
		var a = Parts.Matches(version ?? string.Empty);
		var b = Parts.Matches(other ?? string.Empty);

		for (int i = 0; i < Math.Min(a.Count, b.Count); i++)
		{
			bool aNum = char.IsDigit(a[i].Value[0]), bNum = char.IsDigit(b[i].Value[0]);
			int result = aNum && bNum
				? decimal.Parse(a[i].Value).CompareTo(decimal.Parse(b[i].Value))
				: aNum != bNum ? (aNum ? 1 : -1) : string.Compare(a[i].Value, b[i].Value, StringComparison.OrdinalIgnoreCase);

			if (result != 0)
				return result;
		}
		return a.Count.CompareTo(b.Count);
	}

	public static bool IsLessThan(this string version, string other) => version.CompareVersion(other) < 0;

	public static bool IsLessEqualThan(this string version, string other) => version.CompareVersion(other) <= 0;

	public static bool IsGreaterEqualThan(this string version, string other) => version.CompareVersion(other) >= 0;
}
