/// <summary>
/// How a menu command is shown: enabled, visible but disabled, or hidden.
/// </summary>
public enum CommandState
{
	Enabled,
	Disabled,
	Hidden,
}
