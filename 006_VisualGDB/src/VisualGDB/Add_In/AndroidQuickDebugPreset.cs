/*
 * Holds the settings of one Android quick-debug preset as public serializable fields. The shared
 * Manager collection stores presets under "QuickDebugPresets\Android" with the ".aquickdbg"
 * extension, keyed by Name. Save passes this instance to Manager with
 * MessageDialogs.HandleException as the error handler.
 */
using static BSPEngine.XmlTools;
using System.Xml.Serialization;
using VisualGDBProjectHelpers;
using VisualGDB.Backend.Subsystems.Debugging;

namespace VisualGDB.Add_In
{
    public class AndroidQuickDebugPreset : SerializableObjectWithFileNameTracking
    {
        public static readonly TrackedObjectCollection<AndroidQuickDebugPreset> Manager = new TrackedObjectCollection<AndroidQuickDebugPreset>(@"QuickDebugPresets\Android", ".aquickdbg", p => p.Name);
        public string APKFile;
        public string StartupActivity;
        public string LibraryDirectory;
        public bool DebugStartup;
        public bool DisableSourceListing;
        public bool SkipDeployment;
        public string ToolchainWithGDB;
        public string LaunchAMStartParameters;
        public AndroidDebugSubsystemSettings.LinkerWorkaroundMode LinkerBreakpointWorkaroundMode;
        public string Name;
        public string[] AssociatedSources;
        public bool EnableRunAsWorkaround;
        public GDBStartup AdditionalGDBCommands;

        public bool Save()
        {
            return Manager.Save(this, MessageDialogs.HandleException);
        }

        public override string ToString()
        {
            // Returning Name makes controls that list presets display each preset by its name.
            return Name;
        }
    }
  }
