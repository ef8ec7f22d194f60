/*
 * The tree node for a static library or component target in an ESP-IDF project. Its name drops a
 * leading "lib", and a component gets the package icon and is marked External when it lies outside
 * the framework directory. Its include directories, macros and compile options are read through
 * target edit sessions. The exported-public property page is replaced, item commands go to the
 * project with this target, and the debug and startup commands are turned off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VisualGDB.CMakeClient.ProjectItems.SettingsObjects;
using CMakeCodeModel = CMakeServerClient.Message.Reply.CodeModel;
using MeldeTia.Tools;
using BuildTarget = BuildRequest3;
using CMakeIcons = ProjectHost;

internal class StaticLibraryTargetNode : PipelineTargetItem, IBuildTarget
{
	public StaticLibraryTargetNode(EspIdfProject project, CMakeCodeModel.Target target, bool isRoot = false) : base(project, target, isRoot)
	{
		if (target.type == PipelineTargetItem.ComponentTargetType)
			Metadata = CMakeIcons.ImageIndex.Package;
	}

	public override bool TrySetTarget(object obj)
	{
		if (!base.TrySetTarget(obj))
			return false;
		FilePath location = ItemPath;
		string name = PathHelper.GetFileNameWithoutExtension(location.Path);
		// For "libfoo.a" the name becomes "foo". A name of exactly "lib" becomes empty text.
		if (name?.StartsWith("lib") == true)
			name = name.Substring(3);
		ShortName = name;
		return true;
	}

	public override ItemStyle BacktraceStatus
	{
		get
		{
			// Only component targets are checked. A component whose full source path starts with
			// the framework path, ignoring case, stays Normal; any other component is External.
			// This includes a component whose path or framework path is unknown. If resolving the
			// path throws an exception, the component falls back to Normal.
			if (Target.type != PipelineTargetItem.ComponentTargetType)
				return ItemStyle.Normal;
			try
			{
				string frameworkDirectory = ((EspIdfProject)Project).CachedInfo?.IdfPath;
				if (frameworkDirectory != null && Target.sourceDirectory != null && Path.GetFullPath(Target.sourceDirectory).StartsWith(frameworkDirectory, StringComparison.InvariantCultureIgnoreCase))
					return ItemStyle.Normal;
				return ItemStyle.External;
			}
			catch
			{
				return ItemStyle.Normal;
			}
		}
	}

	public override void SetEnabled(bool enabled)
	{
		(Project.CodeModelProxy as CMakeComponentManager)?.RemoveComponent(Target, enabled);
	}

	public override bool HasBacktrace
	{
		get { return false; }
	}

	protected override void PrependPseudoItems(ref IEnumerable<BuildTarget> items)
	{
		base.PrependPseudoItems(ref items);
		// The base children are kept, but reference lists are filtered out of them.
		items = items.Where(t => !(t is CMakeCodeModel.ReferenceList));
	}

	void IBuildTarget.RefreshBuildProperties()
	{
		// This saves a freshly opened edit session of the target.
		GetTargetModel().Save();
	}

	CppBuildSettingsStorage IBuildTarget.GetBuildContext()
	{
		// The cast is needed because that member is only reachable through the interface.
		return ((IBuildTarget)this).BuildSettingsStorage_CPP();
	}

	CompilerOption IBuildTarget.GetIncludeDirectories()
	{
		// Here the private include directories are read; the exported page below reads
		// COMPONENT_ADD_INCLUDEDIRS instead.
		return GetTargetModel().GetOption("COMPONENT_PRIV_INCLUDEDIRS", null, CMakeSettingKinds.ValueKind.PathList);
	}

	CompilerOption IBuildTarget.GetPreprocessorMacros()
	{
		return GetTargetModel().GetOption("component_compile_definitions", null, CMakeSettingKinds.ValueKind.StringList);
	}

	CppBuildSettingsStorage IBuildTarget.BuildSettingsStorage_CPP()
	{
		return new CppBuildSettingsStorage(GetTargetModel().GetOption("component_compile_options", null, CMakeSettingKinds.ValueKind.StringList));
	}

	protected override void AddCustomPropertyPages(List<SettingItem> pages)
	{
		base.AddCustomPropertyPages(pages);
		for (int i = 0; i < pages.Count; i++)
		{
			if (pages[i].Settings is TargetSettingsObject.ExportedPublic)
				pages[i] = new SettingItem { Name = pages[i].Name, Settings = new ExportedIncludeSettings(this) };
		}
	}

	protected override PipelineTargetItem.TargetCommandHandler CreateCommandHandler()
	{
		return new LibraryTargetCommandHandler(this);
	}

	private class ExportedIncludeSettings : TargetSettingsObject.ExportedPublic
	{
		public ExportedIncludeSettings(PipelineTargetItem target) : base(target)
		{
		}

		[PropertyDescription("Additional Include Directories", "Specifies include directories that will apply for all targets referencing this target EXCEPT this target itself.")]
		public override CompilerOption IncludeDirectories
		{
			get { return _Target.GetTargetModel().GetOption("COMPONENT_ADD_INCLUDEDIRS", null, CMakeSettingKinds.ValueKind.PathList); }
		}
	}

	protected class LibraryTargetCommandHandler : PipelineTargetItem.TargetCommandHandler
	{
		public LibraryTargetCommandHandler(StaticLibraryTargetNode target) : base(target)
		{
			m_Target = target;
		}

		public override bool? CanHandleCommand(object command)
		{
			// Item commands are checked against this target. The ESP-IDF handler checks them first
			// with a null target, so its nodes never reach this line for such commands.
			if (command is ItemCommand)
				return ((EspIdfProject)m_Target.Project).ShouldEnable((ItemCommand)command, m_Target);

			if (command is CommandId)
			{
				switch ((CommandId)command)
				{
					case CommandId.Debug:
					case CommandId.StartWithoutDebugging:
					case CommandId.SetAsStartup:
						return false;
				}
			}
			return base.CanHandleCommand(command);
		}

		public override void HandleCommand(CommandContext context, object command)
		{
			if (command is ItemCommand)
			{
				((EspIdfProject)m_Target.Project).HandleAction((ItemCommand)command, m_Target);
				return;
			}
			base.HandleCommand(context, command);
		}

		private readonly StaticLibraryTargetNode m_Target;
	}
}
