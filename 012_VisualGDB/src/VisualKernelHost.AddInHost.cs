/// <summary>
/// The kernel host serves the add-in host calls from its own state.
/// </summary>
internal partial class VisualKernelHost
{
	public override VisualGDB.VisualGDBSettings GetSettings()
	{
		return Settings;
	}

	public override AddInController GetAddIn()
	{
		return EnsureKernel(false);
	}

	public override AdvancedControlHostProvider GetIdeServices()
	{
		return KernelContext;
	}

	public override DebugEventsBase GetDebugEvents()
	{
		return KernelServices;
	}

	public override VisualGDB.VSPackage.VisualGDBPackageCommon GetLanguageServicePackage()
	{
		return package;
	}

	/// <summary>The package creates the host with the IDE's major version as the first delay value.</summary>
	public override int GetVisualStudioMajorVersion()
	{
		return InitialDelay;
	}
}
