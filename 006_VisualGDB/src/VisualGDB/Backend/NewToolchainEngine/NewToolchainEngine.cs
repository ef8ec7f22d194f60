/*
 * Two entries for a toolchain selection list that stand in for toolchains not yet installed: one
 * for a catalog toolchain that can be downloaded, one for a toolchain a custom importer brings in
 * from a directory. Neither can be deleted.
 */
using System.IO;
using System.Security.Cryptography;

namespace VisualGDB.Backend.NewToolchainEngine
{
    public class ToolchainDownloadShortcut : ISelectableToolchain
    {
        public DownloadablePackageCatalog.ToolchainSummary Toolchain;

        public bool IsDeletable => false;

        public string DetailLine
            => $"GCC {Toolchain.GCCVersion}, GDB {Toolchain.GDBVersion}, {Toolchain.Comments}";

        /// <summary>
        /// The "download: " prefix keeps these IDs apart from the "import: " IDs of import
        /// shortcuts.
        /// </summary>
        public string UniqueID => "download: " + Toolchain.PackageID;

        public override string ToString() => "(download toolchain for " + Toolchain.Target + ")";

        public string UserFriendlyTarget
        {
            // An explicit catalog name wins; otherwise "arm-eabi" shows as "ARM" and any other
            // target, such as "avr", shows unchanged.
            get
            {
                if (Toolchain.UserFriendlyTarget != null)
                    return Toolchain.UserFriendlyTarget;

                if (Toolchain.Target == "arm-eabi")
                    return "ARM";

                return Toolchain.Target;
            }
        }
    }

    public class ToolchainImportShortcut : ILocalToolchain, ISelectableToolchain
    {
        public ToolchainIconType Icon { get; set; }

        public string Directory;

        public CustomToolchainImporter Provider;

        public bool IsDeletable => false;

        public string Name => Provider.Importer.Name;

        public string LocationHint
        {
            get
            {
                // A null or empty directory gives an empty hint, so the text never reads "in "
                // alone.
                if (!string.IsNullOrEmpty(Directory))
                    return "in " + Directory;

                return "";
            }
        }

        public string DetailLine => "Will be automatically imported";

        /// <summary>
        /// A null Directory still yields the bare "import: " prefix.
        /// </summary>
        public string UniqueID => "import: " + Directory;
    }
}
