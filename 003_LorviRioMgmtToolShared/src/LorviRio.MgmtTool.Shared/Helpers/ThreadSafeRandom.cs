using System;

namespace LorviRio.MgmtTool.Shared.Helpers;

/// <summary>
/// Random numbers that may be drawn from several threads at once
/// </summary>
public class ThreadSafeRandom
{
	public int Next(int minValue, int maxValue) => Random.Shared.Next(minValue, maxValue);
}
