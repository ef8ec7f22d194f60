/*
 * Holds the XML-serialized settings for Gradle-based Android builds, adding Gradle paths, task
 * names and arguments to the shared NDK settings.
 */
using System.Xml.Serialization;

namespace VisualGDB.Backend.Subsystems.Build
{
    [XmlType("com.visualgdb.build.android.gradle")]
    public class AndroidGradleBuildSubsystemSettings : AndroidNDKSettingsBase
    {
        public const string DefaultCMakeSubdirectory = "src/main/cpp";

        public string CMakeListsSubdirectory;
        public string GradleFlavorOverride;
        public string AdditionalGradleArguments;

        public string OutputSubdirectory;

        public string AppSubdirectory = "app";
        /// <summary>
        /// The default is a template made of $(...) placeholders such as $(GradleFlavor) and
        /// $(GradleBuildName), not a literal path.
        /// </summary>
        public string IntermediateManifestFile = "$(SourceDir)\\$(GradleAppSubdirectory)\\build\\intermediates\\manifests\\full\\$(GradleFlavor)\\$(GradleBuildName)\\AndroidManifest.xml";
        public string BuildTaskName = "assemble$(GradleFlavorCapitalized)$(GradleBuildName)";
        /// <summary>
        /// The * segment makes this a wildcard pattern, so it can match more than one directory.
        /// </summary>
        public string LibraryDirectory = "build\\intermediates\\cxx\\$(ConfigurationName)\\*\\obj";
    }
}
