/*
 * Builds the tree pages for an ESP-IDF CMake project and routes their commands. TargetPageProvider
 * picks a page class for each build item. LibraryComponentPage shows a static-library target as a
 * component, and its include directories and definitions are read from component variables through
 * GetBuildState. IdfMainComponentPage is the project root: it pairs the main target with a nested
 * LibraryComponentPage for the main component, and sends build state, children and reconfiguration
 * to that component. Each page's command handler answers conditions or applies values it
 * recognizes and passes everything else to the base handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static CMakeServerClient.Message.Reply;
using VisualGDB.CMakeClient.ProjectItems.SettingsObjects;
using MeldeTia.Tools;

class TargetPageProvider : TargetPageProviderBase
{
	/// <summary>
	/// The page is chosen by the item's runtime type. Targets of type "STATIC_LIBRARY" become
	/// component pages, and TargetGroup and PendingComponentItem get their own pages. Everything
	/// else, including targets of other types, goes to the base provider. The context is cast to
	/// CMakeProjectNode without a check, so any other node type throws here.
	/// </summary>
	public override IProjectNode2 CreatePage(ProjectNodeContext context, BuildRequest3 item)
	{
		var project = (CMakeProjectNode)context;
		if (item is CodeModel.Target target)
		{
			if (target.type == "STATIC_LIBRARY")
				return new LibraryComponentPage(project, target, false);
		}
		else if (item is TargetGroup group)
			return new IdfGroupPage(project, group);
		else if (item is PendingComponentItem pendingComponent)
			return new PendingComponentPage(project, pendingComponent);
		return base.CreatePage(context, item);
	}
}

class LibraryComponentPage : TargetPage, IComponentSettingsSource
{
	/// <summary>
	/// Package targets get the package icon; other targets keep the icon set by the base page.
	/// </summary>
	public LibraryComponentPage(CMakeProjectNode project, CodeModel.Target target, bool nested = false) : base(project, target, nested)
	{
		if (target.type == PackageTargetType)
			Image = ProjectIcons.ImageIndex.Package;
	}

	public override bool AcceptSelection(object value)
	{
		if (!base.AcceptSelection(value))
			return false;
		// The display text is the file name of the last path component with a leading "lib"
		// removed, so "libfoo" shows as "foo". A null name passes the ?. check and leaves Text
		// null.
		string name = PathUtils.GetFileName(ItemPath.GetLastComponent());
		if (name?.StartsWith("lib") == true)
			name = name.Substring(3);
		Text = name;
		return true;
	}

	public override ItemLocation LocationKind
	{
		get
		{
			// Only package targets can be External. One whose full source directory starts with
			// the framework directory (compared case-insensitively) counts as Default.
			if (Target.type != PackageTargetType)
				return ItemLocation.Default;
			try
			{
				string frameworkDir = ((CMakeProjectNode)Context).Locations?.FrameworkDirectory;
				if (frameworkDir != null && Target.sourceDirectory != null && System.IO.Path.GetFullPath(Target.sourceDirectory).StartsWith(frameworkDir, StringComparison.InvariantCultureIgnoreCase))
					return ItemLocation.Default;
				return ItemLocation.External;
			}
			catch
			{
				return ItemLocation.Default;
			}
		}
	}

	/// <summary>
	/// Removal is delegated to EspIdfComponentManager. If the context uses another manager type,
	/// the ?. skips the call.
	/// </summary>
	public override void ApplyComponentState(bool deleteFiles)
	{
		(Context.TargetManager as EspIdfComponentManager)?.RemoveComponent(Target, deleteFiles);
	}

	public override bool IsRemovable => false;

	protected override void FilterItems(ref IEnumerable<BuildRequest3> items)
	{
		base.FilterItems(ref items);
		// Reference lists are dropped after the base filtering, so they never appear as children
		// of a component.
		items = items.Where(i => !(i is CodeModel.ReferenceList));
	}

	/// <summary>
	/// These interface members all go through GetBuildState. IdfMainComponentPage overrides it, so
	/// on the root page they edit the main component rather than the main target.
	/// </summary>
	void IComponentSettingsSource.ApplyChanges()
	{
		GetBuildState().Apply();
	}

	ComponentProperties IComponentSettingsSource.GetProperties()
	{
		return GetBuildState().Properties;
	}

	ListVariable IComponentSettingsSource.GetPrivateIncludeDirectories()
	{
		return GetBuildState().GetListVariable("COMPONENT_PRIV_INCLUDEDIRS", null, ComponentVariableProvider.ValueKind.Path);
	}

	ListVariable IComponentSettingsSource.GetCompileDefinitions()
	{
		return GetBuildState().GetListVariable("component_compile_definitions", null, ComponentVariableProvider.ValueKind.Text);
	}

	protected override void ReplaceExportedSettings(List<ProjectItem2> entries)
	{
		base.ReplaceExportedSettings(entries);
		// Each exported public settings object is replaced, keeping its Options, by
		// PublicIncludeSettings. Its include list then edits COMPONENT_ADD_INCLUDEDIRS.
		for (int i = 0; i < entries.Count; i++)
		{
			if (entries[i].SettingsObject is TargetSettingsObject.ExportedPublic)
				entries[i] = new ProjectItem2 { Options = entries[i].Options, SettingsObject = new PublicIncludeSettings(this) };
		}
	}

	protected override TargetPage.CommandHandlerBase CreateHandler()
	{
		return new LibraryCommandHandler(this);
	}

	class PublicIncludeSettings : TargetSettingsObject.ExportedPublic
	{
		public PublicIncludeSettings(TargetPage page) : base(page)
		{
		}

		[PropertyDescription("Additional Include Directories", "Specifies include directories that will apply for all targets referencing this target EXCEPT this target itself.")]
		public override ListVariable IncludeDirectories => _Target.GetBuildState().GetListVariable("COMPONENT_ADD_INCLUDEDIRS", null, ComponentVariableProvider.ValueKind.Path);
	}

	protected class LibraryCommandHandler : TargetPage.CommandHandlerBase
	{
		private readonly LibraryComponentPage _Page;

		public LibraryCommandHandler(LibraryComponentPage page) : base(page)
		{
			_Page = page;
		}

		public override bool? EvaluateCondition(object condition)
		{
			// Display-mode queries are scoped to this page. Set-startup, launch and debug commands
			// are reported as unavailable for a component.
			if (condition is ProjectDisplayMode mode)
				return ((CMakeProjectNode)_Page.Context).IsDisplayModeActive(mode, _Page);
			if (condition is CommandId command && (command == CommandId.SetStartupTarget || command == CommandId.LaunchTarget || command == CommandId.DebugTarget))
				return false;
			return base.EvaluateCondition(condition);
		}

		public override void ApplyValue(EventSender sender, object value)
		{
			if (value is ProjectDisplayMode mode)
			{
				((CMakeProjectNode)_Page.Context).SetDisplayMode(mode, _Page);
				return;
			}
			base.ApplyValue(sender, value);
		}
	}
}

/// <summary>
/// The base page wraps the main target, while MainComponentPage wraps the main component whose
/// CMakeLists and build state are edited.
/// </summary>
class IdfMainComponentPage : LibraryComponentPage, IActivatablePage
{
	private readonly LibraryComponentPage MainComponentPage;
	private EspIdfTargetInfo _Targets;

	public override TargetManagerBase.BuildState GetBuildState()
	{
		return Context.TargetManager.GetTargetBuildState(MainComponentPage.Target);
	}

	/// <summary>
	/// A null MainTarget throws before the base constructor runs. MainComponentPage must exist
	/// before AcceptSelection, because AcceptSelection forwards the component to it.
	/// </summary>
	public IdfMainComponentPage(CMakeProjectNode project, EspIdfTargetInfo targets) : base(project, targets.MainTarget ?? throw new Exception("Missing main ESP-IDF target"), false)
	{
		MainComponentPage = new LibraryComponentPage(project, targets.MainComponent, false);
		IsExpandedByDefault = true;
		_Targets = targets;
		Image = ProjectIcons.ImageIndex.Espressif;
		AcceptSelection(targets);
	}

	public override SourcedPath RootFolder => new SourcedPath(Context.ProjectDirectory);

	protected override void ReplaceExportedSettings(List<ProjectItem2> entries)
	{
		base.ReplaceExportedSettings(entries);
		for (int i = 0; i < entries.Count; i++)
		{
			// RemoveAt with i-- keeps the index on the entry that followed the removed one, so
			// adjacent linker and debug entries are both dropped. ESP-IDF-specific objects are
			// then put at the front.
			if (entries[i].SettingsObject is TargetSettingsObject.LinkerGeneral || entries[i].SettingsObject is TargetPage.TargetDebugSettingsObject)
				entries.RemoveAt(i--);
		}
		entries.InsertRange(0, Context.CreateESPIDFSpecificSettingsObjects());
	}

	public override bool AcceptSelection(object value)
	{
		var targets = value as EspIdfTargetInfo;
		if (targets == null)
			return false;
		// _Targets is stored even when the selection is refused below, so FilterItems still sees
		// the latest target info.
		_Targets = targets;
		if (targets.MainTarget == null || targets.MainComponent == null)
			return false;
		Text = PathUtils.GetFileName(targets.MainTarget.name);
		// Both pages must accept. Because of &&, the base page is not updated if the component
		// page refuses.
		return MainComponentPage.AcceptSelection(targets.MainComponent) && base.AcceptSelection(targets.MainTarget);
	}

	protected override void FilterItems(ref IEnumerable<BuildRequest3> items)
	{
		// Children are, in order: the custom components group, the extra targets group, the main
		// component's own items, the config item, then the context's additional items. The base
		// filter is not applied here.
		items = new BuildRequest3[] { _Targets.CustomComponents, _Targets.ExtraTargets }
			.Concat(MainComponentPage.GetItems())
			.Concat(new BuildRequest3[] { _Targets.ConfigItem })
			.Concat(Context.GetAdditionalItems());
	}

	public void SetActiveIcon(bool active)
	{
		Image = active ? ProjectIcons.ImageIndex.EspressifActive : ProjectIcons.ImageIndex.EspressifInactive;
	}

	protected override TargetPage.CommandHandlerBase CreateHandler()
	{
		return new IdfMainCommandHandler(this);
	}

	protected class IdfMainCommandHandler : LibraryCommandHandler
	{
		private readonly IdfMainComponentPage _MainPage;

		public IdfMainCommandHandler(IdfMainComponentPage page) : base(page)
		{
			_MainPage = page;
		}

		public override bool? EvaluateCondition(object condition)
		{
			if (condition is CommandId command)
			{
				// StopSession is enabled only while debugging, StartSession and Build only when
				// not debugging, AttachSession only when idle, and OpenLog always.
				switch (command)
				{
					case CommandId.StopSession:
						return Project.Session.Mode == KernelMode.Debugging;
					case CommandId.OpenLog:
						return true;
					case CommandId.StartSession:
					case CommandId.Build:
						return Project.Session.Mode != KernelMode.Debugging;
					case CommandId.AttachSession:
						return Project.Session.Mode == KernelMode.Idle;
				}
			}
			else if (condition is ProjectDisplayMode mode)
				return ((CMakeProjectNode)_MainPage.Context).IsDisplayModeActive(mode, null);
			return base.EvaluateCondition(condition);
		}

		public override void ApplyValue(EventSender sender, object value)
		{
			if (value is CommandId command)
			{
				switch (command)
				{
					case CommandId.StopSession:
						Project.StopSession();
						return;
					case CommandId.StartSession:
						// Start and attach differ only in StartSession's first argument: false to
						// start, true to attach.
						Project.StartSession(false, false, 0);
						return;
					case CommandId.AttachSession:
						Project.StartSession(true, false, 0);
						return;
					case CommandId.OpenLog:
						DebugLog.Instance.Window?.OpenChannel(LogChannel.Default, true)?.Dispose();
						return;
					case CommandId.Reconfigure:
						// Reconfigure runs on the main component's target, not the main target
						// this page wraps.
						Project.TargetManager.Reconfigure(_MainPage.MainComponentPage.Target);
						return;
					case CommandId.Build:
						Project.Build();
						return;
				}
			}
			else if (value is ProjectDisplayMode mode)
			{
				((CMakeProjectNode)_MainPage.Context).SetDisplayMode(mode, null);
				return;
			}
			base.ApplyValue(sender, value);
		}
	}
}
