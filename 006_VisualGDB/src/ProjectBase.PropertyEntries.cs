using System;
using System.Collections.Generic;
using MeldeTia.Tools;
using ViewSettingsType = VisualGDB.Backend.Subsystems.Build.CMake.CMakeBuildSubsystemSettings.CMakeProjectModeSettings.CMakeProjectItemSettings;

/// <summary>
/// The settings pages the properties window shows for the root node of a project: how the tree
/// groups and sorts the targets and their sources.
/// </summary>
internal abstract partial class ProjectBase
{
	/// <summary>The pages of the project node, each with the editor the extension gives its kind.</summary>
	public TypeBinding[] GetPropertyEntries()
	{
		var entries = new List<TypeBinding>();
		if (CMakeSettings != null)
			entries.Add(new TypeBinding { Converter = new TreeViewSettingsObject(this), TargetType = PropertyEditorTypes.GetOrDefault("SolutionExplorer") });
		return entries.ToArray();
	}

	/// <summary>
	/// The tree view settings of the project as a properties page edits them: the edits are kept
	/// on a copy and, when the page commits them, saved with the project settings and the tree is
	/// built again.
	/// </summary>
	public class TreeViewSettingsObject : ICommitScopeProvider
	{
		readonly ProjectBase _Project;
		ViewSettingsType _Settings;

		public TreeViewSettingsObject(ProjectBase project)
		{
			_Project = project;
			_Settings = project.ViewSettings;
		}

		public IDisposable CreateCommitScope() => new ActionDisposable(Commit);

		void Commit()
		{
			_Project.BuildSettings.ProjectItemSettings = _Settings;
			_Project.ForceReload();
			_Project.RequestConfigurationFileUpdate();
			_Project.HasUnsavedChanges = false;
		}

		[PropertyDisplay("Group Sources By Types", "If enabled, sources inside CMake targets will be grouped into virtual filters like 'Source Files' and 'Header Files' according to extensions.")]
		public bool GroupSourcesByTypes { get { return _Settings.GroupSourcesByTypes; } set { _Settings.GroupSourcesByTypes = value; } }

		[PropertyDisplay("Group Sources By Paths", "If enabled, sources from multiple directories will be grouped according to their directories.")]
		public bool GroupSourcesByPaths { get { return _Settings.GroupSourcesByPaths; } set { _Settings.GroupSourcesByPaths = value; } }

		[PropertyDisplay("Group Targets By Paths", "If enabled, targets from multiple directories will be grouped according to their directories.")]
		public bool GroupTargetsByPaths { get { return _Settings.GroupTargetsByPaths; } set { _Settings.GroupTargetsByPaths = value; } }

		[PropertyDisplay("Sort Targets By Name", "If enabled, targets will be shown in the alphabetic order (regardless of the order reported by CMake)")]
		public bool SortTargetsByName { get { return _Settings.SortTargetsByName; } set { _Settings.SortTargetsByName = value; } }

		[PropertyDisplay("Sort Sources By Name", "If enabled, the sources of each target are shown in the alphabetic order.")]
		public bool SortSourcesByName { get { return _Settings.SortSourcesByName; } set { _Settings.SortSourcesByName = value; } }

		[PropertyDisplay("Reload Project Automatically", "If enabled, the project is reloaded when CMake reports that its files have changed.")]
		public bool AutoRefreshProject { get { return _Settings.AutoRefreshProject; } set { _Settings.AutoRefreshProject = value; } }
	}
}
