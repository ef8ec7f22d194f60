/// <summary>
/// An ESP-IDF component whose build settings the component property pages edit: its properties,
/// its private include directories and compile definitions, and ApplyChanges to write the edits
/// into the component's CMakeLists file.
/// </summary>
internal interface IComponentSettingsSource
{
	void ApplyChanges();

	ComponentProperties GetProperties();

	ListVariable GetPrivateIncludeDirectories();

	ListVariable GetCompileDefinitions();
}
