/// <summary>
/// Describes a project configuration: its names, paths, kind, native project and child
/// configurations, string properties read and written by name, settings files, edit contexts,
/// per-configuration views and options. Reload, Close and Unload sit beside IsLoaded and IsDirty.
/// GetConfiguration creates a missing view unless create is false, and GetOptions loads unless load
/// is false.
/// </summary>
public interface IProjectConfiguration {
    bool IsLoaded {
        get;
    }
    string DisplayName {
        get;
    }
    string FullPath {
        get;
    }
    VisualGDB.ProjectSettingsFileInfo GetSettingsFile(IProjectConfigurationView view = null);
    void Reload();
    GalleRio.IVCProject NativeProject {
        get;
    }
    System.Collections.Generic.IEnumerable<IProjectConfiguration> GetChildren(bool recursive);
    object Tag {
        get;
    }
    string OutputPath {
        get;
    }
    string IntermediatePath {
        get;
    }
    ConfigurationId Kind {
        get;
    }
    int ConfigurationCount {
        get;
    }
    void SetProperty(string name, string value);
    void Close();
    void Unload();
    string GetProperty(string name);
    string[] GetPropertyValues(string name);
    GalleRio.IProjectEditContext GetEditContext(string configuration = null);
    IProjectConfigurationView[] ConfigurationList {
        get;
    }
    IProjectConfigurationView GetConfiguration(ConfigurationId id, bool create = true);
    IAsyncLifecycle GetReport();
    IProjectSettingsHolder GetOptions(bool load = true);
    bool IsDirty();
}
