/// <summary>
/// An executable command hides itself while its UI context is inactive.
/// </summary>
internal partial class ExecutableMenuCommand
{
	bool UiContextListener.d_2
	{
		get { return IsEnabledRequested; }
		set { IsEnabledRequested = value; }
	}
}

/// <summary>
/// A package command is active only while its UI context is active.
/// </summary>
partial class PackageMenuCommand
{
	bool UiContextListener.d_2
	{
		get { return IsActive2; }
		set { IsActive2 = value; }
	}
}
