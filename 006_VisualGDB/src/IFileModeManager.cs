/// <summary>
/// Gives the POSIX permission bits a file gets on the target when it is transferred.
/// </summary>
public interface IFileModeManager
{
    int GetFileMode(InstallPath path);
}
