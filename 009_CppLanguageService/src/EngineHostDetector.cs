using System;

/// <summary>Which engine host process fits the machine (the 64-bit host runs on a 64-bit Windows).</summary>
internal static class EngineHostDetector
{
	public static bool Is64BitOS()
	{
		return Environment.Is64BitOperatingSystem;
	}
}
