using System;
using System.Collections.Generic;
using VisualGDB;
using VisualGDB.Backend.Subsystems;

/// <summary>
/// The project context the package keeps for a project while it is open (settings, connections,
/// variables): a property-editing context made from the project's settings and the IDE's
/// information about the project. Its shortcut list (r) runs the project's custom shortcuts.
/// </summary>
internal partial class ProjectContextInfo : ProjectContext3
{
	/// <summary>The project's custom shortcuts, by index: their names (c), how many there are (g), and running one (h).</summary>
	public class ShortcutList
	{
		readonly ProjectContextInfo _Owner;

		internal ShortcutList(ProjectContextInfo owner)
		{
			_Owner = owner;
		}

		List<VisualGDBProjectHelpers.NamedCustomActionList> Shortcuts => _Owner.ProjectSettings2?.CustomShortcuts?.Shortcuts;

		/// <summary>The name of the shortcut at the index; null when there is no such shortcut.</summary>
		public string GetName(int index)
		{
			var list = Shortcuts;
			if (list == null || index < 0 || index >= list.Count)
				return null;
			return list[index]?.GetName();
		}

		/// <summary>How many shortcuts the project defines.</summary>
		public int GetCount()
		{
			return Shortcuts?.Count ?? 0;
		}

		/// <summary>Runs the actions of the shortcut at the index.</summary>
		public void Run(int index)
		{
			var list = Shortcuts;
			if (list == null || index < 0 || index >= list.Count)
				throw new ArgumentOutOfRangeException(nameof(index), "The project has no custom shortcut #" + index);
			new ProjectActionRunner.ActionListRunner(_Owner, false).Run(list[index]);
		}
	}

	ShortcutList _Shortcuts;

	public ProjectContextInfo(VisualGDBProjectSettings2 settings, ProjectContext3 previousContext, IDELevelProjectInfoForBuilding projectInfo, bool reuseConnections, IBuildOutputSink outputSink, ContextFlags flags, AlternateDebuggerSetup alternateDebugger)
		: base(settings, previousContext, projectInfo, reuseConnections, outputSink, (DeploymentStage)(int)flags, alternateDebugger)
	{
	}

	public ShortcutList CustomShortcuts => _Shortcuts ?? (_Shortcuts = new ShortcutList(this));
}
