namespace VisualGDBExtensibility
{
	/// <summary>
	/// A plugin's way to reach its own kind of target. Plugins are found by reflection and made
	/// through a public parameterless constructor; a remote host names the factory by UniqueID.
	/// </summary>
	public interface ICustomTargetFactory
	{
		string UniqueID { get; }

		/// <summary>Connects to the target the parameters name; null when that fails.</summary>
		ICustomRemoteTarget CreateTarget(CustomTargetConnectionParameters parameters);
	}
}
