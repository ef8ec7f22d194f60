/// <summary>
/// Connects the debug sessions of remote projects to a watcher that turns what gdb does into
/// tips for the user.
/// </summary>
public class RemoteJsonServerManager
{
	readonly TipSource _Tips;

	public RemoteJsonServerManager(TipSource tips)
	{
		_Tips = tips;
	}

	/// <summary>
	/// A watcher for one session of the given project; symbolsFiltered tells whether the project
	/// loads symbols only for chosen libraries.
	/// </summary>
	public TipSource.SharedLibraryWatcher Connect(string projectFile, bool symbolsFiltered)
	{
		return new TipSource.SharedLibraryWatcher(_Tips, projectFile, symbolsFiltered);
	}
}
