/// <summary>
/// File operations by path: rename, copy, delete returning a bool, listing, reading and writing
/// text, and creating folders.
/// </summary>
public interface IFileSystemEditor {
    void RenameFile(string oldPath, string newPath);
    void CopyFile(string sourcePath, string destinationPath);
    bool DeleteFile(string path);
    string[] ListFiles(string directory);
    string ReadText(string path);
    void CreateFolder(string path);
    void WriteText(string path, string text);
}
