/*
 * Holds the XML-serialized build settings of an mbed project, stored under a fixed XML type name
 * so saved files load back into this class.
 */
using System.Xml.Serialization;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend;
using VisualGDB;
using VisualGDB.ExternalProjectSubsystems.Embedded.mbed;
using ZalmeZa.Commands;
using System.Linq.Expressions;

namespace VisualGDB.ExternalProjectSubsystems.Embedded.mbed
{
    [XmlType("com.visualgdb.build.external.mbed")]
    public class MbedBuildSubsystemSettings : BuildSubsystemSettingsWithToolchain
    {
        /// <summary>
        /// By default, the output path is built from the platform and configuration variables.
        /// </summary>
        public string OutputSubdirectory  = "Build\\$(PlatformName.defuse)\\$(ConfigurationName.defuse)";
        public bool EnableVerboseBuild;
        public string ExtraArguments;
        public string[] ExtraSourceDirectories;
        /// <summary>
        /// Can refer to a shared checkout by ID or by relative path.
        /// </summary>
        public MbedCheckoutCollection.CheckoutReference SharedCheckout;
        public string DebugProfileArgument;
    }
}
