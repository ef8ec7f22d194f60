/*
 * Plain data holders: a resource directory reference with name, relative path, file masks and a
 * subdirectory flag, and a debug-only target path.
 */
namespace VisualGDB.Core.CMakeClient
{
    public class ResourceDirectoryReference
    {
        public string Name
        {
            get; set;
        }
        public string RelativePath
        {
            get; set;
        }
        public string FileMasks
        {
            get; set;
        }
        public bool IncludeSubdirectories
        {
            // Subdirectories are included unless this is cleared.
            get; set;
        } = true;
    }

    public class DebugOnlyTarget
    {
        public string Path;
    }
}
