/*
 * Plain holder for a project name, an auxiliary path, a local path and a provider string.
 */
namespace VisualGDB.Backend.Subsystems.Build.CMake
{
    public class SccInformation
    {
        public string ProjectName;
        public string AuxPath;
        public string LocalPath;
        public string Provider;
    }
}
