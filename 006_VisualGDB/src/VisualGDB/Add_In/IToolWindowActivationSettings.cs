namespace VisualGDB.Add_In
{
	/// <summary>
	/// How each tool window reacts to the reasons it is activated for (a value of a tool window's
	/// activation reason enum); the user's choices are kept by the host.
	/// </summary>
	public interface IToolWindowActivationSettings
	{
		ToolWindowActivationMode GetActivationModeForReason(object reason);

		void ChangeActivationModeForReason(object reason, ToolWindowActivationMode mode);
	}
}
