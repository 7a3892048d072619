using System;
using System.Linq;

namespace LorviRio.MgmtTool.Shared.Helpers;

public static class BinaryHelper
{
	/// <summary>
	/// Hex dump of the first <paramref name="maxBytes"/> bytes, e.g. "08 CB 0C 00 ..."
	/// </summary>
	public static string ByteArrayToString(this byte[] data, int maxBytes)
	{
		if (data == null)
			return string.Empty;

		var dump = string.Join(" ", data.Take(maxBytes).Select(b => b.ToString("X2")));
		return data.Length > maxBytes ? dump + " ..." : dump;
	}

	/// <summary>
	/// 4 bytes, big-endian
	/// </summary>
	public static byte[] Int2Be(int value)
	{
		return [(byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value];
	}
}
