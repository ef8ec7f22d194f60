/// <summary>
/// Raised by a property page when the user changes a setting on it, so the settings window can
/// mark the project settings as modified.
/// </summary>
public delegate void SettingsChangedHandler(object sender, ProjectOptionFlags flags);
