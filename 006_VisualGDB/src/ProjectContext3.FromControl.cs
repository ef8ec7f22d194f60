using System.Windows;

internal partial class ProjectContext3
{
	/// <summary>
	/// The most recent project context of the properties window that holds the control (its
	/// "DravidorProjectContextProvider" resource); null when the control is not inside one or the
	/// window has no context yet.
	/// </summary>
	public static ProjectContext3 FromControl(FrameworkElement control)
	{
		var source = control?.TryFindResource("DravidorProjectContextProvider") as IProjectContextSource;
		return source?.GetMostRecentProjectContext();
	}
}
