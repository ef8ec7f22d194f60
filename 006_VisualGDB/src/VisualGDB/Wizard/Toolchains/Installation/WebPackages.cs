/*
 * XML-loaded Android framework listing; each package may add a third-party archive, its size, and
 * a number of top directory levels to skip.
 */
using BSPEngine;
using VisualGDB.Wizard.Toolchains.Installation;

namespace VisualGDB.Wizard.Toolchains.Installation
{
    public class AndroidFrameworkPackage : DownloadablePackage
    {
        public string ThirdPartyPackageURL;
        public int ThirdPartyPackageSize;
        public int SkippedDirectoryLevels;
    }

    public class AndroidFrameworkPackageList
    {
        public AndroidFrameworkPackage[] Packages;
    }
}
