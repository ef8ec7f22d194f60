/// <summary>
/// Named string store that tests name-value pairs, lists all names and sets a value by index.
/// </summary>
public interface IConfigStore
{
    bool TryGet(string name, FileOperationRunner.RemoteOperation operation);
    bool Contains(string name, string value);
    string[] GetNames();
    void Set(int index, string value);
}
