/*
 * Bit flags for graph settings fields; All is Type|ElementCount, so its value is 3.
 */
using System;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.VisualWatch
{
	[Flags]
	public enum GraphVisualWatchSettingsFields
	{
		None = 0,
		Type = 1,
		ElementCount = 2,
		All = Type | ElementCount,
	}
}
