using System;
using System.Collections.Generic;
using System.Linq;
using VisualGDB.Backend.ProjectLoadChecks;

/// <summary>
/// Collects the update actions that the load checks find in a set of projects. Each project is
/// wrapped in a ProjectContext2 that runs its checks through RunCheck; a check that finds something to
/// repair reports it through the context, which lands in AddAction as one action (UpdateAction). Actions that name
/// the same source (the same missing toolchain, the same missing package) are shown as one group.
/// </summary>
internal class ProjectUpdateManager
{
	/// <summary>The view model that the checks' repairs report to.</summary>
	public readonly ExplorerViewModel ViewModel;

	readonly List<UpdateAction> _Actions = new List<UpdateAction>();
	readonly Dictionary<Type, IProjectSource2> _SharedSources = new Dictionary<Type, IProjectSource2>();

	public ProjectUpdateManager(ExplorerViewModel viewModel)
	{
		ViewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
	}

	/// <summary>
	/// One thing to repair in one project.
	/// </summary>
	public class UpdateAction
	{
		/// <summary>The repair, with its title and prompt.</summary>
		public IRepairable Repairable;
		/// <summary>What needs the repair; equal sources in several projects form one group.</summary>
		public object Source;
		/// <summary>The project's path.</summary>
		public string ProjectPath;
		/// <summary>Where the group comes in the list; lower values come first.</summary>
		public ErrorCode2 Order;
		/// <summary>Whether the repair is chosen by default.</summary>
		public ToggleState3 DefaultState;
		/// <summary>The project the repair applies to.</summary>
		public ProjectContext2 Context;

		public override string ToString() => (Repairable?.Title ?? "?") + " (" + ProjectPath + ")";
	}

	/// <summary>
	/// Runs one load check on a project. A check that throws is logged and counts as having
	/// found nothing; the result is false then.
	/// </summary>
	public bool RunCheck(ProjectContext2 context, IPathMapper2 check, out JobState state)
	{
		try
		{
			state = check.MapPath(context);
			return true;
		}
		catch (Exception ex)
		{
			state = JobState.None;
			Logger.Log2.ReportExceptionWithoutDialog(ex, "project load check " + check.GetType().Name + " failed for " + context.ProjectName);
			return false;
		}
	}

	/// <summary>
	/// Records a repair that a check asked for. The same source reported twice for one project is
	/// kept once.
	/// </summary>
	public void AddAction(object source, ErrorCode2 code, IRepairable repairable, ToggleState3 state, ProjectContext2 context)
	{
		if (repairable == null)
			throw new ArgumentNullException(nameof(repairable));

		string project = context?.ProjectName;
		if (_Actions.Any(a => Equals(a.Source, source) && a.Context == context && a.Repairable.GetType() == repairable.GetType()))
			return;

		_Actions.Add(new UpdateAction { Repairable = repairable, Source = source, ProjectPath = project, Order = code, DefaultState = state, Context = context });
	}

	/// <summary>
	/// Returns the one instance of a repair source that all projects of this check run share, so
	/// that a repair chosen once applies to every project that needs it.
	/// </summary>
	public T GetSharedSource<T>() where T : IProjectSource2, new()
	{
		lock (_SharedSources)
		{
			if (!_SharedSources.TryGetValue(typeof(T), out var existing))
				_SharedSources[typeof(T)] = existing = new T();
			return (T)existing;
		}
	}

	/// <summary>
	/// Groups the recorded actions by their source, ordered by their codes. The affected
	/// projects are listed in a group only when more than one project has actions.
	/// </summary>
	public ProjectUpdateActionGroup[] CreateGroups()
	{
		bool multipleProjects = _Actions.Select(a => a.ProjectPath).Distinct(StringComparer.InvariantCultureIgnoreCase).Count() > 1;
		return _Actions
			.GroupBy(a => new KeyValuePair<object, Type>(a.Source, a.Repairable.GetType()))
			.Select(grp => grp.ToArray())
			.OrderBy(actions => actions.Min(a => a.Order))
			.Select(actions => new ProjectUpdateActionGroup(actions.Min(a => a.Order), actions, multipleProjects))
			.ToArray();
	}
}
