/*
 * Records which files to copy to a target for a release (the kernel image and modules directory)
 * and other kernels present there.
 */
namespace VisualGDB.LinuxKernel
{
    public class KernelReleaseInstallationInstructions
    {
        public CopiedPath KernelImage;
        public CopiedPath ModulesDirectory;
        public string[] AlternateKernelsOnTarget;

        public class CopiedPath
        {
            public string SourcePath;
            public string TargetPath;

            /// <summary>
            /// XmlSerializer needs a parameterless constructor to deserialize this type.
            /// </summary>
            public CopiedPath() { }

            public CopiedPath(string originalPath, string targetPath)
            {
                SourcePath = originalPath;
                TargetPath = targetPath;
            }
        }
    }
}
