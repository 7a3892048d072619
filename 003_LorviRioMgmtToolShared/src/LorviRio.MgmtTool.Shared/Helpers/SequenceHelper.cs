using System.Linq;

namespace LorviRio.MgmtTool.Shared.Helpers;

public static class SequenceHelper
{
	/// <summary>
	/// True when both arrays are null, or hold equal items in the same order
	/// </summary>
	public static bool EqualsAll<T>(T[] a, T[] b)
	{
		if (a == null || b == null)
			return a == b;

		return a.SequenceEqual(b);
	}
}
