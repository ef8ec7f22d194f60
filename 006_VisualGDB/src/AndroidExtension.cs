/// <summary>
/// The Android side of a build subsystem.
/// </summary>
internal interface AndroidExtension
{
    /// <summary>
    /// The full path of the application's manifest, expanded through the variables.
    /// </summary>
    string GetManifestPath(VariableManager variables);
}
