using System;
using System.Collections.Generic;

/// <summary>
/// Runs the load checks of the projects being opened and collects what they want to repair: each
/// check (an IPathMapper2) looks at one project context and reports repairs through it, either
/// one repair per finding (p) or one shared repair per kind that gathers the findings of every
/// project (q). The package catalog view (m) is shared by all checks.
/// </summary>
internal class re1
{
	/// <summary>
	/// One repair that a check asked for.
	/// </summary>
	internal class g
	{
		/// <summary>The repair itself (its title and prompt are shown to the user).</summary>
		public IRepairable a;
		/// <summary>Where the repair goes among the others (the groups are ordered by it).</summary>
		public ErrorCode2 b;
		/// <summary>The project the repair is for; null for a shared repair.</summary>
		public string c;
		/// <summary>Whether the repair is selected to run.</summary>
		public ToggleState3 d;
		/// <summary>What the check found (the object the repair is about).</summary>
		public object e;
	}

	readonly List<g> _Actions = new List<g>();
	readonly Dictionary<Type, IProjectSource2> _SharedRepairs = new Dictionary<Type, IProjectSource2>();

	/// <summary>
	/// The package catalog view the checks look packages up in.
	/// </summary>
	public readonly ExplorerViewModel m = new ExplorerViewModel();

	/// <summary>
	/// Runs one check on one project. A check that fails does not stop the others: its exception
	/// is handed back and the check counts as done.
	/// </summary>
	public JobState k(ProjectContext2 context, IPathMapper2 check, out Exception error)
	{
		error = null;
		try
		{
			return check.MapPath(context);
		}
		catch (Exception ex)
		{
			error = ex;
			Logger.Instance.Trace("Project load check " + check.GetType().Name + " failed: " + ex.Message);
			return JobState.Completed;
		}
	}

	/// <summary>
	/// Records a repair that a check requested for the project of the context.
	/// </summary>
	public void p(object source, ErrorCode2 code, IRepairable repairable, ToggleState3 state, ProjectContext2 context)
	{
		if (repairable == null)
			throw new ArgumentNullException(nameof(repairable));
		lock (_Actions)
			_Actions.Add(new g { a = repairable, b = code, c = context?.ProjectName, d = state, e = source });
	}

	/// <summary>
	/// The shared repair of the given kind: created and recorded the first time a check asks for
	/// it, the same object afterwards, so that it collects the findings of every project.
	/// </summary>
	public T q<T>() where T : IProjectSource2, new()
	{
		lock (_Actions)
		{
			IProjectSource2 existing;
			if (_SharedRepairs.TryGetValue(typeof(T), out existing))
				return (T)existing;

			var repair = new T();
			_SharedRepairs[typeof(T)] = repair;
			_Actions.Add(new g { a = repair, b = repair.ProjectSettings, d = ToggleState3.On });
			return repair;
		}
	}
}
