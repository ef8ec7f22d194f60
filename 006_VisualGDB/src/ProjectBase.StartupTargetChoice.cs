using System;
using System.Linq;

/// <summary>
/// The startup target of a project as the properties window edits it: a drop-down of the
/// executable targets of the tree.
/// </summary>
internal abstract partial class ProjectBase
{
	/// <summary>The startup target as an editable drop-down value (the target names).</summary>
	public ItemReference StartupTargetChoice => new StartupTargetReference(this);

	sealed class StartupTargetReference : ItemReference
	{
		readonly ProjectBase _Project;

		public StartupTargetReference(ProjectBase project)
		{
			_Project = project;
		}

		public object[] SuggestedValues => _Project.Targets.Where(t => t.IsExecutable).Select(t => (object)t.Name2).ToArray();

		/// <summary>The name of the startup target; setting it selects that target and saves the choice.</summary>
		public object Value
		{
			get { return _Project.GetStartupTarget(false)?.Name2; }
			set
			{
				string name = value as string;
				var target = _Project.Targets.FirstOrDefault(t => t.Name2 == name) ?? throw new Exception("No target named " + name + " in " + _Project.ProjectFilePath);
				_Project.SelectForDebugging(target);
			}
		}

		public bool SupportsCustomValues => false;

		/// <summary>The value is the default one when the settings name no startup target.</summary>
		public bool IsDefaultValue(object value) => string.IsNullOrEmpty(_Project.CMakeSettings?.ProjectModeSettings?.StartupTarget);
	}
}
