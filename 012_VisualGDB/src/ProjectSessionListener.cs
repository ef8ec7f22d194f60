/// <summary>
/// Base of the tool window hosts that follow the add-in's debug sessions: a started session is
/// offered to each window (RaiseNavigation; a window that refuses it is disabled with
/// ForceDisable), and the window's menu command is shown while a session is active (EnableAsync)
/// and hidden when it ends (DisableAsync).
/// </summary>
internal abstract class ProjectSessionListener
{
	/// <summary>Offers a started session to the window; false when the window does not take it.</summary>
	public abstract bool RaiseNavigation(DebuggerSession scope, DebugTarget target, DebugSession options);

	/// <summary>Tells the window's control that it is being disabled and hides the window's command.</summary>
	public abstract void ForceDisable();

	/// <summary>Hides the window's menu command.</summary>
	public abstract void DisableAsync();

	/// <summary>Shows the window's menu command.</summary>
	public abstract void EnableAsync();
}
