/// <summary>
/// A change applied once to a project's settings (e.g. enabling a framework): it gets the IDE
/// project, settings rebuilt from the saved state, and a flag it marks when the change is complete.
/// </summary>
internal delegate void OneWayTransformRequest(IProjectConfigurationView project, ProjectContext3 settings, CompletionFlag completion);
