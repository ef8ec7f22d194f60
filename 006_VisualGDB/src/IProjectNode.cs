/// <summary>
/// Project node with a configuration kind that can refresh and save.
/// </summary>
public interface IProjectNode {
    ConfigurationId NodeKind {
        get;
    }
    void Refresh();
    void Save();
}
