/// <summary>
/// A change a property page asks the settings window to make to the project outside its own
/// settings (e.g. adding a framework or linker settings). The window runs it on commit with the
/// IDE project and the new project context, and the transform marks the flag completed when it
/// has applied everything.
/// </summary>
internal delegate void OneWayTransformRequest(IProjectConfigurationView project, ProjectContext3 newContext, CompletionFlag completion);
