/// <summary>
/// Turns a file path as a build tool printed it into the path that the message points at; relative
/// paths are taken against the directory the build was in when it printed them.
/// </summary>
internal interface PathResolver
{
    string ResolveFilePath(string path);
}
