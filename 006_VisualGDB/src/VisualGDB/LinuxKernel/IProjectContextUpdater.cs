/// <summary>
/// A page whose controller follows the project context: the settings window hands it each new
/// context (and the shared components), and the page reports whether it still applies.
/// </summary>
internal interface IProjectContextUpdater
{
	bool TryUpdateProjectContext(ProjectContext3 newProjectContext, ComponentPair components);
}
