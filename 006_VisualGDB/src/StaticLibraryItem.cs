/*
 * Tree node for CMake static-library targets and external unit-test projects. The constructor
 * picks the icon and label, and MatchesSource derives the short name from the target's file name.
 * ResolutionState decides, by target type and source location, whether the library may be removed.
 * The children gain an optional test entry chosen from the test-project state, and a command
 * handler layers component commands over the generic target ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using MeldeTia.Tools;

class StaticLibraryItem : CMakeTargetItem
{
	/// <summary>The CMake target type of a component library.</summary>
	const string StaticLibraryType = "STATIC_LIBRARY";
	/// <summary>The label of a component's unit-test project node.</summary>
	const string UnitTestsLabel = "Unit Tests";

	public StaticLibraryItem(EspIdfCMakeSubsystem project, ProjectModel.BuildTarget target, bool canRename = false) : base(project, target, canRename)
	{
		// An external project is shown as a unit-test node with a fixed label, and returns early
		// so the library icon is not applied.
		if (ProjectExtensions.IsExternalProject(target))
		{
			Metadata = ProjectHost.ImageIndex.UnitTest;
			ShortName = UnitTestsLabel;
			return;
		}

		if (target.Info.type == StaticLibraryType)
			Metadata = ProjectHost.ImageIndex.Package;
	}

	public override bool MatchesSource(object newValue)
	{
		if (!base.MatchesSource(newValue))
			return false;

		var u = ItemPath;

		string disp = PathHelper.GetFileNameWithoutExtension(u.GetFileName());

		// Drops a leading lib prefix; for example, libmain.a gives main.
		if (disp?.StartsWith("lib") == true)
			disp = disp.Substring(3);

		ShortName = disp;

		return true;
	}


	/// <summary>
	/// Only static libraries defined inside the project can be removed. Those under the base
	/// path or the tool's own directory cannot, and neither can any path that fails to resolve.
	/// </summary>
	public override ConfigureResult ResolutionState
	{
		get
		{
			if (Target2.Info.type != StaticLibraryType)
				return ConfigureResult.c;

			if (ProjectExtensions.IsExternalProject(Target2))
				return ConfigureResult.c;
			// Any exception while resolving paths yields the non-removable result.
			try
			{
				if (Target2.SourceDirectory != null)
				{
					string path = Path.GetFullPath(Target2.SourceDirectory);
					string basePath = ((EspIdfCMakeSubsystem)Project).ProjectModel?.EspIDFPath;
					if (basePath != null && PathUtils.IsPathInside(path, basePath))
						return ConfigureResult.c;

					string sysPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
					if (PathUtils.IsPathInside(path, sysPath))
						return ConfigureResult.c;
				}
				// A library with no source directory is treated as removable.
				return ConfigureResult.d;
			}
			catch
			{
				return ConfigureResult.c;
			}
		}
	}

	/// <summary>
	/// Removal goes through IdfComponentManager; any other kind of edit manager makes this a no-op.
	/// </summary>
	public override void ApplyDebugTargetChange(bool undo)
	{
		(Project.EditManager as IdfComponentManager)?.RemoveComponent(Target2, undo);
	}

	public override bool Toolchain
	{
		get
		{
			return false;
		}
	}

	protected override void AddExtraItems(ref IEnumerable<BuildRequest3> newItems)
	{
		base.AddExtraItems(ref newItems);
		// Drops reference lists and puts the test entry first; WhereNotNull removes it when
		// GetStandIORuleItem returned null.
		newItems = newItems.Where(r => !(r is ProjectModel.ReferenceList2)).PrependSlow(GetStandIORuleItem()).WhereNotNull();
	}

	/// <summary>
	/// Returns nothing unless the Admin feature is on, and offers a Build entry outside test
	/// builds. In a test build the ProjectState3 host decides. It yields nothing when the host is
	/// loaded without a project or is enabled. A disabled host yields its project, or else a
	/// Monitor or Disabled entry depending on IsDirty. Any other case yields Flash.
	/// </summary>
	BuildRequest3 GetStandIORuleItem()
	{
		if (!FeatureGate.IsFeatureEnabled(FeatureGate.FeatureFlag.Admin, false))
			return null;
		EspIdfCMakeSubsystem proj = (EspIdfCMakeSubsystem)Project;
		if (!proj.IsTestBuild)
		{
			return new TestsEntry(Target2, TestsEntry.TestKind.Build);
		}

		var pp = Target2.Host as ProjectState3;
		if (pp != null && pp.Project == null && pp.IsLoaded)
			return null;
		if (pp != null && pp.Mode == ProjectState3.ProjectMode.Enabled)
			return null;
		if (pp != null && pp.Mode == ProjectState3.ProjectMode.Disabled)
		{
			if (pp.Project != null)
				return pp.Project;
			if (pp.IsDirty)
				return new TestsEntry(Target2, TestsEntry.TestKind.Monitor);
			return new TestsEntry(Target2, TestsEntry.TestKind.Disabled);
		}
		return new TestsEntry(Target2, TestsEntry.TestKind.Flash);
	}

	protected override CMakeTargetItem.TargetCommands Validate2()
	{
		return new LibraryCommandHandler(this);
	}

	protected class LibraryCommandHandler : CMakeTargetItem.TargetCommands
	{
		readonly StaticLibraryItem _Library;

		EspIdfCMakeSubsystem _Project => (EspIdfCMakeSubsystem)_Library.Project;

		public LibraryCommandHandler(StaticLibraryItem owner) : base(owner)
		{
			_Library = owner;
		}

		/// <summary>
		/// RegisterId ids are answered by the project. Startup, Program and reference commands
		/// report false. DisableUnitTests is enabled only for external unit-test projects.
		/// </summary>
		public override bool? CanHandleCommand(object id)
		{
			if (id is RegisterId)
			{
				return _Project.GetCommandState((RegisterId)id, _Library);
			}
			if (id is global::CommandId)
			{
				var mc = (global::CommandId)id;

				switch (mc)
				{
					case global::CommandId.SetAsStartupTarget:
					case global::CommandId.Program:
					case global::CommandId.ManageReferences:
						return false;

					case global::CommandId.SetAsMainComponent:
						return true;

					case global::CommandId.DisableUnitTests:
						StaticLibraryItem lib = _Library;
						return lib?.Target2 != null && ProjectExtensions.IsExternalProject(lib.Target2);

					case global::CommandId.ManageDependencies:
						return true;
				}
			}
			return base.CanHandleCommand(id);
		}
		public override void HandleCommand(CommandContext targetWindow, object uiArguments)
		{
			if (uiArguments is RegisterId)
			{
				_Project.ExecuteCommand((RegisterId)uiArguments, _Library);
				return;
			}
			if (uiArguments is global::CommandId)
			{
				var mc = (global::CommandId)uiArguments;
				if (mc == global::CommandId.SetAsMainComponent)
					_Project.SetMainComponentName(_Library.Target2.Info.name);
				else if (mc == global::CommandId.DisableUnitTests)
				{
					// Takes the unit-test project from the host state; when there is none, this
					// branch does nothing.
					var cand = (_Library?.Target2?.Host as ProjectState3)?.Project;
					if(cand != null)
						_Project.SetEnabledUnitTests(new ProjectModel.BuildTarget[] { cand }, false);
				}
				else if(mc == global::CommandId.ManageDependencies)
				{
					_Project.ProjectModelCache.ManageDependencies(_Library.Target2);
				}
			}
			// Every CommandId, including those handled above, also reaches the base handler.
			base.HandleCommand(targetWindow, uiArguments);
		}
	}
}
