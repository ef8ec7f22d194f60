/*
 * Selects the icon shown for a build repair action: find, help or browse folder.
 */
using VelmeNex.WPF;
using VisualGDB.Common_GUI.WPF;

namespace VisualGDB.Backend.AdvancedBuildLogs.Repair
{
	public enum AdvancedBuildRepairActionIcon
	{
		Find,
		Help,
		BrowseFolder,
	}
}
