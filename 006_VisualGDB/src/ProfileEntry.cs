/*
 * A mutable value type that pairs an untyped payload with a project settings file.
 */
using VisualGDB;

public struct ProfileEntry {
    /// <summary>
    /// Typed as object, so readers must cast it.
    /// </summary>
    public object Payload;
    public ProjectSettingsFileInfo Profile;
}
