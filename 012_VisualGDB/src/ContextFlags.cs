/// <summary>
/// How a project context is made; the value is the deployment stage the context is prepared
/// for. None (also Default) makes an ordinary context.
/// </summary>
public enum ContextFlags
{
	None = 0,
	Default = None,
}
