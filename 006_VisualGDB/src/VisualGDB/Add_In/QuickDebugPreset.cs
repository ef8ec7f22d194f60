/*
 * Describes a quick debug preset stored as XML, whose Settings object decides by its runtime type
 * the Type shown in the UI. Display name and type can be overridden in memory, and each override
 * raises PropertyChanged for the property that reads it. The shared Manager, keyed by Name, loads
 * and saves presets, and Save goes through it. Older files that kept program settings as flat
 * top-level elements are migrated during deserialization by V2CompatibilityHelper into a
 * ProgramQuickDebugSettings.
 */
using System;
using System.Xml.Serialization;
using VisualGDB.Backend.Subsystems.Settings;
using VisualGDBProjectHelpers;
using System.Xml;
using static BSPEngine.XmlTools;
using System.ComponentModel;
using System.Windows.Controls;

namespace VisualGDB.Add_In
{
    public class CrossToolchainQuickDebugSettings
    {
        public string LocalProgramCopy;
    }

    /// <summary>
    /// Contains information about a quick debug settings preset.
    /// </summary>
    public class QuickDebugPreset : SerializableObjectWithFileNameTracking, INotifyPropertyChanged
    {
        public string InitialBreakpoint;
        public bool InteractiveStartup;
        public VisualGDBProjectHelpers.GDBSettings GDBSettings;
        public string Name;
        public string[] SavedStartupCommands;
        public DebugSettingsBase Settings;
        public string ProjectExtension;
        public string[] AssociatedSources;
        public bool IsShared;
        public DebugCustomizationSettings CustomDebug;
        /// <summary>
        /// Both overrides stay null until the Override methods set them; null makes the getters
        /// fall back to the serialized values.
        /// </summary>
        QuickDebugModeEnum? _TypeOverride = null;
        string _NameOverride = null;

        /// <summary>
        /// Sets the programmatically defined friendly name of the preset. When set, shadows the actual Name property value in UI.
        /// </summary>
        public void OverrideDisplayName(string newName)
        {
            _NameOverride = newName;
            // The event names NameForList, the property that reads the override, so bound lists
            // refresh it.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs("NameForList"));
        }

        /// <summary>
        /// Sets the programmatically defined display type of the preset. When set, shadows the actual Type property value in UI.
        /// </summary>
        public void OverrideDisplayType(QuickDebugModeEnum type)
        {
            _TypeOverride = type;
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs("Type"));
        }

        [XmlIgnore]
        public QuickDebugModeEnum Type
        {
            get
            {
                // A set override wins; otherwise EmbeddedQuickDebugSettings gives Embedded,
                // ProgramQuickDebugSettings gives Python when PythonSettings is set and Program
                // when not, and any other or null Settings also gives Program.
                return _TypeOverride == null ? (Settings is EmbeddedQuickDebugSettings ? QuickDebugModeEnum.Embedded : 
                    (Settings is ProgramQuickDebugSettings psettings ? (psettings.PythonSettings == null ? QuickDebugModeEnum.Program : QuickDebugModeEnum.Python) : 
                    QuickDebugModeEnum.Program)) : _TypeOverride.Value;
            }
        }

        [XmlIgnore]
        public string NameForList { get { return _NameOverride ?? Name ?? "New Preset"; } }

        [XmlIgnore]
        public string DetailLine { get { return Settings is EmbeddedQuickDebugSettings e ? (e.DebuggedELFFile + " (" + e.MCUID + ")") : 
            (Settings is ProgramQuickDebugSettings p ? (p.DebuggedProgram?.Command + " on " + (p.RemoteHost?.HostName ?? "Windows")) : null); } }

        /// <summary>
        /// A shared <see cref="Manager"/> object that enumerates existing presets and loads/saves them.
        /// </summary>
        public static readonly TrackedObjectCollection<QuickDebugPreset> Manager = new TrackedObjectCollection<QuickDebugPreset>(
            "QuickDebugPresets", ".quickdbg", p => p.Name);

        /// <summary>
        /// Returns the result of Manager.Save, passing MessageDialogs.HandleException as its
        /// handler.
        /// </summary>
        public bool Save() { return Manager.Save(this, MessageDialogs.HandleException); }

        public override string ToString()
        {
            // Returns Name, not NameForList, so display overrides do not show here.
            return Name;
        }

        [XmlIgnore] public static bool InterceptNormalDebugging;
        [XmlIgnore] public static QuickDebugPreset LastUsedPreset;
        public event PropertyChangedEventHandler PropertyChanged;

        [XmlAnyElement("RemoteHost"), XmlAnyElement("Toolchain"), XmlAnyElement("DebuggedProgram"), XmlAnyElement("DebuggedProgramArgs"), XmlAnyElement("WorkingDirectory"), XmlAnyElement("Environment"), XmlAnyElement("RunGDBUnderSudo"), XmlAnyElement("CoreDumpFile"), XmlAnyElement("GenerateCtrlBreakInsteadOfCtrlC")]
        public XmlNode[] V2CompatibilityHelper
        {
            get
            {
                return null;
            }
            set
            {
                if (value == null)
                    return;
                // An existing ProgramQuickDebugSettings is reused so all legacy elements land in
                // one object; any other Settings, including null, is replaced.
                ProgramQuickDebugSettings settings = Settings as ProgramQuickDebugSettings;
                if (settings == null)
                    Settings = settings = new ProgramQuickDebugSettings();
                foreach (XmlNode node in value)
                {
                    switch (node.Name)
                    {
                        // These three elements fill fields of the DebuggedProgram command line
                        // object.
                        case "DebuggedProgram":
                            ProvideCommandLineObject(settings).Command = node.InnerText;
                            break;
                        case "DebuggedProgramArgs":
                            ProvideCommandLineObject(settings).Arguments = node.InnerText;
                            break;
                        case "WorkingDirectory":
                            ProvideCommandLineObject(settings).WorkingDirectory = node.InnerText;
                            break;
                        default:
                            // Any exception here drops only this element; later elements are still
                            // processed.
                            try
                            {
                                object obj = settings;
                                // Other elements are matched by exact name to a public field of
                                // ProgramQuickDebugSettings first, then of CommandLineAction,
                                // whose value then goes into DebuggedProgram.
                                var fieldInfo = typeof(ProgramQuickDebugSettings).GetField(node.Name);
                                if (fieldInfo == null)
                                {
                                    fieldInfo = typeof(ZalmeZa.Commands.CommandLineAction).GetField(node.Name);
                                    if (fieldInfo != null)
                                        obj = ProvideCommandLineObject(settings);
                                }
                                // Names matching neither type are skipped.
                                if (fieldInfo == null)
                                    continue;
                                // bool.Parse accepts only true or false in any case; other text
                                // throws and the element is dropped.
                                if (fieldInfo.FieldType == typeof(bool))
                                    fieldInfo.SetValue(obj, bool.Parse(node.InnerText));
                                else if (fieldInfo.FieldType == typeof(string))
                                    fieldInfo.SetValue(obj, node.InnerText);
                                else
                                {
                                    var xmlSerializer = new XmlSerializer(fieldInfo.FieldType);
                                    // Children are cloned under a new element named after the
                                    // field type, the default root name XmlSerializer expects when
                                    // the type declares none.
                                    var doc = node.OwnerDocument.CreateElement(fieldInfo.FieldType.Name);
                                    foreach (XmlNode child in node.ChildNodes)
                                        doc.AppendChild(child.CloneNode(true));
                                    fieldInfo.SetValue(obj, xmlSerializer.Deserialize(new XmlNodeReader(doc)));
                                }
                            }
                            catch { }
                            break;
                    }
                }
            }
        }

        private static ZalmeZa.Commands.CommandLineAction ProvideCommandLineObject(ProgramQuickDebugSettings settings)
        {
            // Creates DebuggedProgram on first use so several legacy elements fill one shared
            // command line object.
            if (settings.DebuggedProgram == null)
                settings.DebuggedProgram = new ZalmeZa.Commands.CommandLineAction();
            return settings.DebuggedProgram;
        }
    }
}
