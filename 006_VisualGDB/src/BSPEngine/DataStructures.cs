/*
 * Value types that carry launch, file-copy and configuration data between the engine and its
 * plug-ins. Several carry XmlSerializer attributes, so their public fields decide the XML shape.
 * Because they are structs, assigning one copies its fields, but arrays and objects inside are
 * still shared between the copies.
 */
using System.Xml;
using System.Xml.Serialization;

namespace BSPEngine
{
    /// <summary>
    /// This is the argument IDebugStartService.LaunchCommandLineTool takes; RemoteHost can carry a
    /// remote hosting context along with the local command fields.
    /// </summary>
    public struct CommandLineToolLaunchInfo
    {
        public string Command;
        public string Arguments;
        public string WorkingDirectory;
        public string Environment;
        public bool SuppressCtrlCSending;
        public bool ShowInGDBStubWindow;
        public IRemoteHostingContext RemoteHost;
    }

    public struct ConfigurationFilePropertyClass
    {
        public SerializableRegularExpression NormalRegex;
        public SerializableRegularExpression UndefRegex;
        public int NameIndex;
        public int ValueIndex;
        public int IndentIndex;
        public string Template;
        public string UndefTemplate;
        public string[] Properties;
        public string[] Prefix;
        public string[] Suffix;
    }

    public struct ConfigurationFileTemplate
    {
        public string SourcePath;
        public string TargetFileName;
        public bool ExpandMacros;
        public string UserFriendlyName;
        public ConfigurationFilePropertyClass[] PropertyClasses;
        public PropertyList PropertyList;
        public SerializableRegularExpression InsertionPointRegex;
        /// <summary>
        /// XmlIgnore keeps AlwaysReplace and Contents out of the serialized XML, so both come back
        /// as null after a round trip through XmlSerializer.
        /// </summary>
        [XmlIgnore]
        public bool? AlwaysReplace;
        [XmlIgnore]
        public string Contents;
    }

    public struct CopiedFile
    {
        public string SourcePath;
        public string TargetPath;
    }

    public struct DebugMethodReference
    {
        public string ID;
        public string InterfaceID;
        public string InterfaceSerialNumber;
        /// <summary>
        /// XmlAnyElement stores an element named RemoteHost as a raw XmlElement, so its content is
        /// kept even though no typed class describes it.
        /// </summary>
        [XmlAnyElement("RemoteHost")]
        public XmlElement RemoteHost;
        public RemoteHostingParameters RemoteParameters;
        [XmlAnyElement("Configuration")]
        public XmlElement Configuration;
    }

    /// <summary>
    /// This is the context passed to IDebugMethodController.StartGDBStub: the chosen method, its
    /// settings object, the resolved devices and an optional remote context.
    /// </summary>
    public struct DebugStartContext
    {
        public ConfiguredDebugMethod Method;
        public object Configuration;
        public DebugInterfaceStateSnapshot ResolvedDevices;
        public IRemoteHostingContext RemoteContext;
    }
}
