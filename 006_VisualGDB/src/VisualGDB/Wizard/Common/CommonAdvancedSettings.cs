/*
 * Groups advanced wizard settings: imported include directories with a refetch flag, GDB startup
 * and settings, and an alternative source directory mapping.
 */
using System.Collections.Generic;
using GDBController;
using VisualGDBProjectHelpers;

namespace VisualGDB.Wizard.Common
{
	public struct CommonAdvancedSettings
	{
		public List<string> ImportedIncludeDirectories;
		public bool RefetchIncludeDirs;
		public GDBStartup GDBStartup;
		public VisualGDBProjectHelpers.GDBSettings AdvancedGDBSettings;
		public SourceDirMapping AlternativeSourceDirMapping;
	}
}
