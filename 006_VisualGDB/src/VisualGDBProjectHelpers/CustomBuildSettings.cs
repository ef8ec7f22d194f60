/*
 * Defines the XML-serialized build settings hierarchy. The abstract base holds GDB launch
 * parameters and extra build variables. For settings saved in the older v2 layout, XmlAnyElement
 * properties receive the legacy elements while the file is being read. They convert those elements
 * into LaunchGDBSettings and set _V2SettingsUpgraded, and their getters return null so the
 * elements are not written back. RegisterVariables overrides call the base first and then register
 * source directory variables, which may refer to one another by macro.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using ZalmeZa.Commands;
using ManagedLibSSH2.QuickSync;
using MeldeTia.Tools;
using VisualGDBProjectHelpers.ImportHelpers;
using System.Xml;

namespace VisualGDBProjectHelpers
{
	[XmlInclude(typeof(BasicBuildSettings))]
	[XmlInclude(typeof(RemoteBuildSettings))]
	[XmlInclude(typeof(RemoteKEXTBuildSettings))]
	[XmlInclude(typeof(AndroidBuildSettings))]
	[XmlInclude(typeof(CustomBuildSettings))]
	public abstract class BuilderDependentSettingsBase
	{
		public GDBLaunchParameters LaunchGDBSettings;
		public List<BuildVariable> AdditionalBuildVariables = new List<BuildVariable>();

		#region Internal-only fields

		[XmlIgnore]
		internal bool _V2SettingsUpgraded;

		#endregion

		/// <summary>
		/// XmlSerializer passes the legacy element here. Only the first node is converted, and any
		/// exception is swallowed, leaving LaunchGDBSettings unchanged. The upgrade flag is set
		/// before the conversion is tried, so it stays set even when conversion fails.
		/// </summary>
		[XmlAnyElement("LaunchGDBCommand")]
		public XmlNode[] V2CompatibilityHelper_LaunchGDBCommand
		{
			get { return null; }
			set
			{
				if (value == null || value.Length < 1)
					return;

				_V2SettingsUpgraded = true;
				try
				{
					var ser = new XmlSerializer(typeof(LaunchGDBCommand));
					var v2Settings = (LaunchGDBCommand)ser.Deserialize(new XmlNodeReader(value[0]));
					if (v2Settings == null)
						return;
					LaunchGDBSettings = GDBLaunchParametersCustom.FromCommandLineAction(v2Settings, SessionStartMode.UsingRun);
				}
				catch { }
			}
		}

		/// <summary>
		/// Does nothing unless LaunchGDBSettings already holds a GDBLaunchParametersCustom when the
		/// setter runs. Both legacy element names arrive here as one array.
		/// </summary>
		[XmlAnyElement("GDBServerCommand")]
		[XmlAnyElement("DelayAfterGDBServerCommand")]
		public XmlNode[] V2CompatibilityHelper_GDBServerSettings
		{
			get { return null; }
			set
			{
				var customParams = LaunchGDBSettings as GDBLaunchParametersCustom;
				if (value == null || value.Length < 1 || customParams == null)
					return;

				foreach (var elt in value)
				{
					if (elt.Name == "DelayAfterGDBServerCommand")
					{
						int delayAfteGDBServerLaunch;
						// Delay text that does not parse as an integer is ignored.
						if (int.TryParse(elt.InnerText, out delayAfteGDBServerLaunch))
						{
							if (customParams.GDBServerSettings == null)
								customParams.GDBServerSettings = new CommonGDBServerSettings();
							customParams.GDBServerSettings.StartTimeout = delayAfteGDBServerLaunch;
						}
					}
					else if (elt.Name == "GDBServerCommand")
					{
						try
						{
							if (customParams.GDBServerSettings == null)
								customParams.GDBServerSettings = new CommonGDBServerSettings();
							// Read as a plain CommandLineAction: the GDBServerCommand field can be
							// saved again only with that type.
							var ser = new XmlSerializer(typeof(CommandLineAction), new XmlRootAttribute("GDBServerCommand"));
							var v2Settings = (CommandLineAction)ser.Deserialize(new XmlNodeReader(elt));
							if (v2Settings == null)
								return;
							customParams.GDBServerCommand = v2Settings;
						}
						catch { }
					}
				}

				// The flag is set after the loop even when every element failed to convert.
				_V2SettingsUpgraded = true;
			}
		}

		/// <summary>
		/// Registers each extra variable under its effective value: the per-user override when one
		/// has been loaded, otherwise the stored value.
		/// </summary>
		public virtual void RegisterVariables(IVariableExpander2 varAdder)
		{
			if (AdditionalBuildVariables != null)
				foreach (var v in AdditionalBuildVariables)
					varAdder.AddVariable(v.Name, v.EffectiveValue);
		}
	}

	public abstract class BasicBuildSettingsBase : BuilderDependentSettingsBase
	{
		public CommandLineAction BuildCommand, CleanCommand;
	}

	public class BasicBuildSettings : BasicBuildSettingsBase
	{
		public EmbeddedDebuggerExtension DebugExtension;
		public bool GenerateCtrlBreakInsteadOfCtrlC;

		/// <summary>
		/// SourceDir points at LocalSourceDir, which points at the project directory. The
		/// interpolated string has no holes, so it is a literal.
		/// </summary>
		public override void RegisterVariables(IVariableExpander2 varAdder)
		{
			base.RegisterVariables(varAdder);
			varAdder.AddVariable("LocalSourceDir", @"$(ProjectDir)");
			varAdder.AddVariable("SourceDir", $@"$(LocalSourceDir)");
		}
	}

	public class MountedDirectoryEntry
	{
		public MountMode Mode = MountMode.UserProvidedMount;
		public RemoteHostSettings RemoteHost;
		public string LocalDirectory = "$(ProjectDir)", RemoteDirectory;
		public bool SuppressPathChangeWarnings;
	}

	public class RemoteBuildSettings : BasicBuildSettingsBase
	{
		public RemoteHostSettings RemoteHost, DeploymentHost;
		public string DeploymentTargetPath;

		public SourceTransferAction MainSourceTransferCommand;
		public MountedDirectoryEntry MountInfo;

		public string CustomTerminalProgram;
		public X11Mode X11WindowMode;

		/// <summary>
		/// For a valid host, MountInfo wins over MainSourceTransferCommand. If neither is set, the
		/// two source variables are not registered, but SourceDir still refers to RemoteSourceDir.
		/// For an invalid host, both resolve to the project directory.
		/// </summary>
		public override void RegisterVariables(IVariableExpander2 varAdder)
		{
			base.RegisterVariables(varAdder);

			if (RemoteHostSettings.IsValid(RemoteHost))
			{
				if (MountInfo != null)
				{
					varAdder.AddVariable("LocalSourceDir", MountInfo.LocalDirectory);
					varAdder.AddVariable("RemoteSourceDir", MountInfo.RemoteDirectory);
				}
				else if (MainSourceTransferCommand != null)
				{
					varAdder.AddVariable("LocalSourceDir", MainSourceTransferCommand.LocalDirectory);
					varAdder.AddVariable("RemoteSourceDir", MainSourceTransferCommand.RemoteDirectory);
				}
			}
			else
			{
				varAdder.AddVariable("LocalSourceDir", @"$(ProjectDir)");
				varAdder.AddVariable("RemoteSourceDir", @"$(ProjectDir)");
			}
			varAdder.AddVariable("SourceDir", $@"$(RemoteSourceDir)");
		}
	}

	public class CustomBuildSettings : BuilderDependentSettingsBase
	{
		/// <summary>
		/// All action lists start empty rather than null.
		/// </summary>
		public CustomActionList BuildActions = new CustomActionList(), CleanActions = new CustomActionList();
		public List<MountedDirectoryEntry> MountedDirectories = new List<MountedDirectoryEntry>();
		public CustomActionList PreDebugActions = new CustomActionList(), PostDebugActions = new CustomActionList();
		public InferiorBreakMode BreakMode = InferiorBreakMode.CtrlC;
		public CommandLineAction RemoteConsoleCommand;
		public bool GenerateCtrlBreakInsteadOfCtrlC;
		public CommandLineAction CustomBreakCommand;
		public bool UseImplicitPathMapping = true;
	}

	public class KDPSettings
	{
		public bool TrackModuleLoading = true;
		public bool FallbackToBreakpointsWithFileNameOnly = true;

		public string KernelDebugVolumeLocation, Architecture, GDBPath;

		public bool UseDebugKernel;

		[XmlIgnore]
		public string KernelPath
		{
			// CustomKernel wins whenever it is set. Otherwise, for example, a volume
			// "/Volumes/KDK" with UseDebugKernel gives "/Volumes/KDK/DEBUG_Kernel/mach_kernel".
			// The property is XmlIgnore, so it is always recomputed and never stored.
			get
			{
				if (CustomKernel != null)
					return CustomKernel;
				if (UseDebugKernel)
					return KernelDebugVolumeLocation + @"/DEBUG_Kernel/mach_kernel";
				return KernelDebugVolumeLocation + @"/mach_kernel";
			}
		}

		public string CustomKernel, GDBServerTarget;

		public bool StopOnKernelPanic = true;
		public bool LoadAppleSymbolsOnStart;
	}

	public class RemoteKEXTBuildSettings : RemoteBuildSettings
	{
		public string KEXTBundleName;
		public RemoteHostSettings HostWithKernelGDB = new RemoteHostSettings(), TargetHost = new RemoteHostSettings();
		public string TargetKEXTLocation = @"/tmp", BuildSubdirectory = @"build/$(XCodeConfig)", BuildConfiguration;
 
		public KDPSettings KDPSettings = new KDPSettings();

		/// <summary>
		/// XCodeConfig is registered after the base variables, and the BuildSubdirectory default
		/// refers to it.
		/// </summary>
		public override void RegisterVariables(IVariableExpander2 varAdder)
		{
			base.RegisterVariables(varAdder);
			varAdder.AddVariable("XCodeConfig", BuildConfiguration);
		}
	}

	public class AndroidBuildSettings : BuilderDependentSettingsBase
	{
		public string AndroidProjectPath  = @"$(ProjectDir)";
		public bool IsDebugConfiguration;
		/// <summary>
		/// Both ports default to 5039.
		/// </summary>
		public int RemotePort = 5039, LocalPort = 5039;
		public int GDBServerStartupTimeout = 10000;
		public string PreferredDevice;
		public bool UseDefaultInstallDir;
		public bool DoubleSlashWorkaround = true;
		public bool ShowLogCat = true;
		public bool EnableThreadNameWatcher = true;
		public int AdditionalGDBServerStartupDelay;
		public AlreadyRunningDecision AlreadyRunningDecision;
		public string AdditionalBuildArguments, AndroidPlatform;
		public string AdditionalDirectoriesToDeleteOnClean;
		public bool DeleteANTFilesOnClean, JNIOnlyBuild;
		public AndroidCustomActions CustomActions;
		public string ToolchainWithGDB;

		/// <summary>
		/// This value is excluded from serialization.
		/// </summary>
		[XmlIgnore]
		public object CustomDebugPreset;
	}
}
