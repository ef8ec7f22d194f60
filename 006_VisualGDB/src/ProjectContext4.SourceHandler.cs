/// <summary>
/// The source handler of a project context: what the project subsystem does with the sources
/// before a build (sending them to the build machine, keeping a source cache...).
/// </summary>
internal partial class ProjectContext4
{
	ComponentBase _SourceHandler;

	/// <summary>
	/// Made by the project subsystem on first use and kept for the life of the context, which
	/// disposes it.
	/// </summary>
	public ComponentBase SourceHandler => _SourceHandler ?? (_SourceHandler = HostShortcuts.Resolve(this));
}
