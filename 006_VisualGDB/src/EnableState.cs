/// <summary>
/// Whether a kernel source wizard step is offered as enabled or disabled.
/// </summary>
public enum EnableState
{
	Disabled,
	Enabled,
}
