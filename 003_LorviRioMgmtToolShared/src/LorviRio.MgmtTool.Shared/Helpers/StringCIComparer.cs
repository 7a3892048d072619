namespace LorviRio.MgmtTool.Shared.Helpers;

/// <summary>
/// Case-insensitive string equality (e.g. distinguished names of AD groups)
/// </summary>
public class StringCIComparer : IEqualityComparer<string>
{
	public bool Equals(string x, string y) => string.Equals(x, y, StringComparison.OrdinalIgnoreCase);

	public int GetHashCode(string obj) => obj == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(obj);
}
