/// <summary>
/// The edits that the target property pages make on a CMake target: its sources, its private
/// include directories and macros, and a reset of its settings to what the CMakeLists files say.
/// </summary>
internal interface ICMakeTargetActions
{
	void ResetSettings();

	SourceListEditor GetSources();

	PropertyListEditor GetIncludeDirectories();

	PropertyListEditor GetPreprocessorMacros();
}
