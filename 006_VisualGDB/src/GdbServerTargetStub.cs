/// <summary>
/// Breaks in on a target that gdb reaches through a gdb server or debug stub: Ctrl+C goes to gdb,
/// which sends the interrupt on to the server.
/// </summary>
public class GdbServerTargetStub : AsyncStopHandler
{
	public bool IsEnabled => true;

	public bool Execute(IConnection connection, bool flag)
	{
		// No connection means gdb is not running, so there is nothing to interrupt.
		if (connection == null)
			return false;
		return connection.TryOpen();
	}
}
