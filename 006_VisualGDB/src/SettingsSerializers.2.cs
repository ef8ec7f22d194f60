using VisualGDB;

internal partial class SettingsSerializers
{
    /// <summary>
    /// Null settings or a null Project count as handled.
    /// </summary>
    public static bool IsProjectHandled(VisualGDBProjectSettings2 settings)
    {
        if (settings == null || settings.Project == null)
            return true;

        IBackendFactory factory = GetSubsystem<IBackendFactory>(settings.Project, false);
        if (factory == null)
            return true;

        return factory.CanHandleRemoteBuilds(settings.Project);
    }
}
