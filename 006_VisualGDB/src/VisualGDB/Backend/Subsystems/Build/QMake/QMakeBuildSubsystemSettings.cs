using System.Linq;
using System.Xml.Serialization;
using ZalmeZa.Commands;

namespace VisualGDB.Backend.Subsystems.Build.QMake
{
    /// <summary>
    /// The XML type name equals QMakeBuildSubsystem.SubsystemId, which ties stored settings to this
    /// subsystem.
    /// </summary>
    [XmlType("com.visualgdb.build.qmake")]
    public class QMakeBuildSubsystemSettings : BuildSubsystemSettingsWithToolchain
    {
        public string MakeConfigurationName;
        public CommandLineAction MakeCommandTemplate, QMakeCommand;        
        public string QMakeAdditionalArguments;
        /// <summary>
        /// Default path is relative to the source directory, so "Makefile" means the one in the
        /// source root.
        /// </summary>
        public string MakeFilePathRelativeToSourceDir = "Makefile";

        public bool UpdateSourcesInQmakeFile = true;

        /// <summary>
        /// Subdirectory in build directory where all generated files will be placed (support for CONFIG += uitools)
        /// </summary>
        public string GeneratedFilesFolder = "GeneratedFiles";

        /// <summary>
        /// If this is on, GeneratedFilesFolder will be downloaded from the target system after each build
        /// </summary>
        public bool DownloadGeneratedHeaders = true;

        /// <summary>
        /// Can be null after deserialization if the element is absent; no default is assigned here.
        /// </summary>
        public QtConfigurationSettings QtSettings;

        /// <summary>
        /// Creates a shallow copy of the settings
        /// </summary>
        internal QMakeBuildSubsystemSettings Clone()
        {
            // Reference fields such as QtSettings and the command actions stay shared with the
            // original, so editing them changes both copies.
            return (QMakeBuildSubsystemSettings)this.MemberwiseClone();
        }
    }
}
