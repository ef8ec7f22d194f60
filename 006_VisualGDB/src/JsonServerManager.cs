/// <summary>
/// The session helpers the IDE host keeps for debug sessions; RemoteJsonServerManager connects
/// the sessions of remote projects to their watchers.
/// </summary>
public class JsonServerManager
{
	public JsonServerManager(TipSource tips)
	{
		RemoteJsonServerManager = new RemoteJsonServerManager(tips);
	}

	public RemoteJsonServerManager RemoteJsonServerManager { get; }
}
