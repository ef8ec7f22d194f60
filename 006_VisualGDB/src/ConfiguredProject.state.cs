/// <summary>
/// The state a configured project shows: how far configuring it got (Provider, which the IDE's
/// action handler reads) and the root of its tree (the loading/failed root until a target model
/// is loaded, then the node of the model).
/// </summary>
internal abstract partial class ConfiguredProject
{
	public StatusUpdate Provider { get; private set; }

	IProjectNode2 _RootNode;
}
