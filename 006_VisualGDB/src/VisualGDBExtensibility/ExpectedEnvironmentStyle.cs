namespace VisualGDBExtensibility
{
	/// <summary>
	/// How a target wants environment variables written into commands.
	/// </summary>
	public enum ExpectedEnvironmentStyle
	{
		UnixStyleVars,
		WindowsStyleVars,
		/// <summary>
		/// The target sets the variables itself from the records it is given.
		/// </summary>
		AgentSetsEnvironmentVariables,
	}
}
