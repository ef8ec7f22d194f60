/// <summary>
/// The three subsystems a project context is made of, each with its factory, its settings in
/// the project settings, its property pages and the state holder that applies what those pages
/// leave pending.
/// </summary>
internal enum SubsystemKind
{
	/// <summary>The build subsystem (its settings are VisualGDBProjectSettings2.Build).</summary>
	a,
	/// <summary>The project subsystem (VisualGDBProjectSettings2.Project).</summary>
	b,
	/// <summary>The debug subsystem (VisualGDBProjectSettings2.Debug, or the debug settings of a debugger setup).</summary>
	c,
}
