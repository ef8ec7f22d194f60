/// <summary>
/// Context in which a remote host's terminal window is opened.
/// </summary>
public class RemoteHostContext
{
}
