/// <summary>
/// A build target whose compiler settings the structured property pages edit. The pages read the
/// target's options through it and call RefreshBuildProperties once an edit is committed.
/// </summary>
internal interface IBuildTarget
{
	/// <summary>
	/// Takes the edited settings into the target's model (saving or re-reading it, as the target
	/// kind needs), so that views that show them refresh.
	/// </summary>
	void RefreshBuildProperties();

	/// <summary>The target's C/C++ compiler settings store (the same store BuildSettingsStorage_CPP gives).</summary>
	CppBuildSettingsStorage GetBuildContext();

	/// <summary>
	/// The target's own (private) include directories.
	/// </summary>
	CompilerOption GetIncludeDirectories();

	/// <summary>
	/// The target's own (private) preprocessor macros.
	/// </summary>
	CompilerOption GetPreprocessorMacros();

	/// <summary>
	/// The target's own C/C++ compiler settings (warnings, debug information, code generation
	/// flags), kept in its private compiler flags.
	/// </summary>
	CppBuildSettingsStorage BuildSettingsStorage_CPP();
}
