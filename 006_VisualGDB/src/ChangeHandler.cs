/// <summary>
/// Handler type for ISessionController.SettingsChanged, which receives the DebuggerSession the
/// change applies to.
/// </summary>
internal delegate void ChangeHandler(DebuggerSession session);
