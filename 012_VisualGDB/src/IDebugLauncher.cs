/// <summary>A project that starts its configurations itself, under the debugger or without it.</summary>
internal interface IDebugLauncher
{
	/// <summary>Starts the configuration; noDebug runs it without the debugger.</summary>
	void k_6(BuildConfiguration configuration, bool noDebug);

	/// <summary>True when the configuration can be started.</summary>
	bool j1_2(BuildConfiguration configuration);
}
