using System.Windows.Controls;
using ZalmeZa.Commands;
using VisualGDB.Common_GUI.WPF;

namespace VisualGDB.WPF.Wizards.Linux
{
	/// <summary>
	/// The page of the Linux project wizard where the build machine, the toolchain and the
	/// deployment target are chosen.
	/// </summary>
	internal partial class LinuxTargetPage : UserControl
	{
		public LinuxTargetPage()
		{
			// The controller exists before InitializeComponent so the XAML bindings find it.
			DataContext = Controller = new ControllerImpl(this);
			InitializeComponent();
		}

		public ControllerImpl Controller { get; }

		void EditSettings_Click(object sender, System.Windows.RoutedEventArgs e) => Controller.EditSettings();

		void SyncSysroot_Click(object sender, System.Windows.RoutedEventArgs e) => Controller.SyncSysroot();

		/// <summary>
		/// The state behind the page: the choices on it and what is remembered between wizards.
		/// </summary>
		public partial class ControllerImpl
		{
			readonly LinuxTargetPage _Control;

			// Remembered between runs of the wizard: the build mode, the deployment host chosen
			// for each toolchain and host, the deployment folder of each host and whether
			// deployment is tested for it.
			readonly RegistryStore _GeneralRegKey = new RegistryStore("Wizards/Linux");
			readonly RegistryStore _RegKey = new RegistryStore("Wizards/Linux/DeploymentHosts");
			readonly RegistryStore _DirRegKey = new RegistryStore("Wizards/Linux/DeploymentDirectories");
			readonly RegistryStore _AutoTestKey = new RegistryStore("Wizards/Linux/AutoTestSettings");

			public ControllerImpl(LinuxTargetPage control)
				: base(control, "Linux Target")
			{
				_Control = control;
			}

			IToolchainValidator _ProjectHelper;
			string _ProjectDir;
			Wizard.Windows.CLanguageStandard _LanguageStd;
			bool _UseMSBuild, _UseNinja;
			Linux_Packages.TestableLinuxPackage[] _RequiredPackages;
			BSPEngine.ToolFlags _ToolFlags;

			/// <summary>
			/// The result of the last toolchain test; null when the settings have changed since.
			/// </summary>
			object _ToolchainTestResult;

			AdvancedToolchainSelectionControl.Controller _RemoteToolchainController, _CrossToolchainController, _LXSSToolchainController;
			RemoteHostSettings _BuildComputer, _CrossDeploymentComputer, _DeploymentComputer;
			bool _BuildOnLinux, _BuildOnWindows, _BuildOnWindowsEnabled, _UseLXSS, _UseLXSSVisible;
			ISourceMapper[] _WSLDistros;
			ISourceMapper _SelectedWSLDistro;
			bool _ShowBuildSettingsLink, _RemoteDeploymentPathEnabled, _AutoTestSettings, _UseGdbserver, _RemoteToolchainEnabled;
			DebugLayout _DebugLayout;
			string _BuildSettingsConfigText, _CrossDeploymentTarget, _RemoteDeploymentPath;
		}
	}
}
