using ZalmeZa.Commands;
using VisualGDB.Wizard.Toolchains;

/// <summary>
/// Adds what the Espressif toolchain's tools need in their environment when they are started
/// from Windows; the environment is made on demand (hence the ref), as the callers may have none.
/// </summary>
static class EnvironmentPatcher
{
	/// <summary>
	/// Tools run straight from the toolchain (git.exe...) print their messages in English, as
	/// the bash-based commands do (LANG=en_US), so that their output can be parsed.
	/// </summary>
	public static void SetupToolsEnvironment(ref ModifiedEnvirionment env)
	{
		if (env == null)
			env = new ModifiedEnvirionment();
		env.Records.Add(new ModifiedEnvirionment.Record("LANG", "en_US"));
	}

	/// <summary>
	/// The locations of the shared embedded framework and test framework components (EFP_BASE,
	/// TESTFW_BASE) are exported, so the project's makefiles can reference the components there.
	/// The build runs on this computer.
	/// </summary>
	public static void MarkComponentsPaths(ref ModifiedEnvirionment env)
	{
		ToolchainDefinition.AddCommonEnvironmentVariables(ref env, TransportType.None);
	}
}
