/*
 * Plain settings holders: project GUID, two source-grouping flags that default to true, and a
 * folder reference.
 */
using System;

namespace VisualGDB.ExternalProjectSubsystems
{
	public class AdvancedProjectModeSettingsBase
	{
		public Guid ProjectGUID;
		public bool GroupSourcesByTypes = true;
		public bool GroupSourcesByPaths = true;
	}

	public class PhysicalFolderReference
	{
		public string TargetName;
		public string RelativePath;
	}
}
