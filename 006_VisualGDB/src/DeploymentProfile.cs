/// <summary>
/// A command that the session host runs in a terminal on a remote host (see
/// IGdbSessionHost.Configure); each kind of command derives from it.
/// </summary>
public abstract class DeploymentProfile
{
}
