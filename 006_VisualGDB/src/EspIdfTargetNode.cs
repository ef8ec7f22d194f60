/*
 * Builds the tree node for an ESP-IDF project's main executable and pairs it with a second node
 * for the project's main component. The constructor hands the main target to the base node, builds
 * the component node and then runs TrySetTarget, which later refreshes both nodes from each new
 * info object. The node's children come from that info, listed in a fixed order. Its property
 * pages and commands are passed on to the project, and edit sessions and build options go to the
 * main component's target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VisualGDB.CMakeClient.ProjectItems.SettingsObjects;
using MeldeTia.Tools;
using BuildTarget = BuildRequest3;
using CMakeIcons = ProjectHost;

internal class EspIdfTargetNode : StaticLibraryTargetNode, IEspressifTarget
{
	public override CMakeSubsystemBase.TargetEditSession GetTargetModel()
	{
		return Project.CodeModelProxy.EditTarget(m_MainComponent.Target);
	}

	/// <summary>
	/// The base constructor runs first and throws when the main target is missing. The component
	/// node must exist before TrySetTarget runs, because TrySetTarget updates it.
	/// </summary>
	public EspIdfTargetNode(EspIdfProject project, EspIdfTargetInfo info) : base(project, info.MainTarget ?? throw new Exception("Missing main ESP-IDF target"), false)
	{
		m_MainComponent = new StaticLibraryTargetNode(project, info.MainComponent, false);
		IsEnabled = true;
		m_Info = info;
		Metadata = CMakeIcons.ImageIndex.Espressif;
		TrySetTarget(info);
	}

	public override SourcedPath Parent
	{
		get { return new SourcedPath(Project.ProjectDirectory); }
	}

	protected override void AddCustomPropertyPages(List<SettingItem> pages)
	{
		base.AddCustomPropertyPages(pages);
		// After RemoveAt the index steps back, so the page that moved into slot i is checked too.
		// With [A, LinkerGeneral, Debug, B], LinkerGeneral is removed at i=1, i returns to 0 and
		// then 1, so Debug is removed as well and only A and B are left.
		for (int i = 0; i < pages.Count; i++)
		{
			if (pages[i].Settings is TargetSettingsObject.LinkerGeneral || pages[i].Settings is PipelineTargetItem.TargetDebugSettingsObject)
				pages.RemoveAt(i--);
		}
		// The project-wide pages go in front of all target pages and keep their own order.
		pages.InsertRange(0, Project.GetPropertyPages());
	}

	public override bool TrySetTarget(object obj)
	{
		EspIdfTargetInfo info = obj as EspIdfTargetInfo;
		if (info == null)
			return false;
		// m_Info is replaced even when the call then returns false, so the child list is built
		// from the newest info.
		m_Info = info;
		if (info.MainTarget == null || info.MainComponent == null)
			return false;
		// The display name is the main target's name without its extension, so "app.elf" is shown
		// as "app".
		ShortName = PathHelper.GetFileNameWithoutExtension(info.MainTarget.name);
		// Because && stops early, the base target is left unchanged when the component node
		// rejects its new target.
		return m_MainComponent.TrySetTarget(info.MainComponent) && base.TrySetTarget(info.MainTarget);
	}

	protected override void PrependPseudoItems(ref IEnumerable<BuildTarget> items)
	{
		// Replaces the base items instead of extending them. Order is the other targets (the
		// configuration and flashing targets), components, main component sources, SDK, then
		// provider nodes.
		items = new BuildTarget[] { m_Info.ExtraTargets, m_Info.CustomComponents }
			.Concat(m_MainComponent.CollectSourceItems())
			.Concat(new BuildTarget[] { m_Info.IdfComponents })
			.Concat(Project.GetSourceFileProviders());
	}

	public void SetHighlighted(bool highlighted)
	{
		Metadata = highlighted ? CMakeIcons.ImageIndex.EspressifActive : CMakeIcons.ImageIndex.Espressif;
	}

	protected override PipelineTargetItem.TargetCommandHandler CreateCommandHandler()
	{
		return new EspIdfCommandHandler(this);
	}

	protected class EspIdfCommandHandler : StaticLibraryTargetNode.LibraryTargetCommandHandler
	{
		public EspIdfCommandHandler(EspIdfTargetNode target) : base(target)
		{
			m_Target = target;
		}

		/// <summary>
		/// Stop is enabled only while the model state is a. Reconfigure and StartDebugging are
		/// enabled only in any other state, and FullReconfigure only in state e. Program is always
		/// enabled. Item commands are checked here and never reach the base handler.
		/// </summary>
		public override bool? CanHandleCommand(object command)
		{
			if (command is CommandId)
			{
				switch ((CommandId)command)
				{
					case CommandId.Stop:
						return project.LoadStatus.ModelState == CMakeProject.BuildMode.a;
					case CommandId.Program:
						return true;
					case CommandId.Reconfigure:
					case CommandId.StartDebugging:
						return project.LoadStatus.ModelState != CMakeProject.BuildMode.a;
					case CommandId.FullReconfigure:
						return project.LoadStatus.ModelState == CMakeProject.BuildMode.e;
				}
			}
			else if (command is ItemCommand)
				return ((EspIdfProject)m_Target.Project).ShouldEnable((ItemCommand)command, null);

			return base.CanHandleCommand(command);
		}

		public override void HandleCommand(CommandContext context, object command)
		{
			if (command is CommandId)
			{
				switch ((CommandId)command)
				{
					// The two reconfigure commands differ only in the first argument passed to
					// Reload.
					case CommandId.Stop:
						project.Dispose2();
						return;
					case CommandId.Reconfigure:
						project.Reload(false, false, 0);
						return;
					case CommandId.FullReconfigure:
						project.Reload(true, false, 0);
						return;
					case CommandId.Program:
						project.Program(false, null);
						return;
					case CommandId.EditComponent:
						// This opens the same edit session that GetTargetModel returns.
						// EditComponent is not listed in CanHandleCommand, so its enabled state
						// comes from the base handler.
						project.CodeModelProxy.EditTarget(m_Target.m_MainComponent.Target);
						return;
					case CommandId.StartDebugging:
						project.StartDebugging();
						return;
				}
			}
			else if (command is ItemCommand)
			{
				((EspIdfProject)m_Target.Project).HandleAction((ItemCommand)command, null);
				return;
			}
			// Commands not matched above, such as Debug or SetAsStartup, go to the library
			// handler, which disables them.
			base.HandleCommand(context, command);
		}

		private readonly EspIdfTargetNode m_Target;
	}

	private readonly StaticLibraryTargetNode m_MainComponent;

	/// <summary>
	/// The node of the main component, which stands for the project where a list of targets is
	/// built or edited (the executable itself has no sources of its own).
	/// </summary>
	public StaticLibraryTargetNode PrimaryItem => m_MainComponent;
	/// <summary>
	/// Holds the last EspIdfTargetInfo given to TrySetTarget. PrependPseudoItems reads its target
	/// groups from here.
	/// </summary>
	private EspIdfTargetInfo m_Info;
}
