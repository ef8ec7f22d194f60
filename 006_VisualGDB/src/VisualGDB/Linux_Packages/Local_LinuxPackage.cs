/*
 * Describes a Linux package by its names and repository, choosing the RPM name on non-Debian
 * systems when one is set. The subclass adds the binaries, libraries, directories and commands
 * that can be used to check whether it is present.
 */
using System.Windows.Forms;
using ZalmeZa;
using ZalmeZa.Commands;

namespace VisualGDB.Linux_Packages
{
    public class LinuxPackage
    {
        public string ID;
        public string UserFriendlyName;
        public string DefaultPackageName;
        public string AlternativeRPMPackageName;
        public string RepositoryName;

        /// <summary>
        /// For example, with debian false and AlternativeRPMPackageName set, that name is returned;
        /// otherwise DefaultPackageName is returned.
        /// </summary>
        public string GetPackageName(bool debian)
        {
            if (!debian && AlternativeRPMPackageName != null)
                return AlternativeRPMPackageName;
            return DefaultPackageName;
        }
    }

    public class TestableLinuxPackage : LinuxPackage
    {
        public string BinaryToCheck;
        public string LibraryToCheck;
        public string[] AlternativeBinaries;
        public string[] AlternativeDirectories;
        public string[] CommandLineTests;
    }
}
