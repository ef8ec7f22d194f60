using System;

namespace VisualGDB
{
	/// <summary>
	/// Which override and extension sections a per-configuration settings block defines.
	/// </summary>
	[Flags]
	public enum ConfigurationComponents
	{
		None = 0,
		ProjectSettings = 1,
		BuildSettings = 2,
		DebugSettings = 4,
		ProjectExtension = 8,
		BuildExtension = 16,
		DebugExtension = 32,
		MergeableBuildExtension = 64,
	}
}
