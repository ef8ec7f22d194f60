/*
 * Edits the build machine, the deployment machine and the way sources reach the build machine,
 * moving them between the controls and a LinuxProjectSubsystemSettings object. ImportSettings
 * fills the controls with _Loading set, so only the user's edits raise SettingsChanged. Every
 * change goes through UpdateEnabledState, which enables only the controls that apply.
 * ExportSettings writes the controls back, choosing one of three ways for the sources, and builds
 * the transfer command from the one read at import. When the build machine differs from the
 * imported one, it asks the host to invalidate toolchain-dependent settings.
 */
using System.Windows;
using System.Windows.Controls;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDBProjectHelpers;
using ZalmeZa.Commands;

namespace VisualGDB.Common_GUI.WPF.Property_pages.Project
{
	/// <summary>
	/// The machines of a Linux project and how its sources reach the build machine: the build
	/// machine (or this computer), the machine the program is deployed to and debugged on (or the
	/// build machine), and either the directory the sources are copied to on the build machine or
	/// the path under which it sees the project directory directly; with the options of the source
	/// transfer and of the deployment checks.
	/// </summary>
	internal class LinuxProjectPropertyPage : UserControl, IWpfHost, IPropertyPage
	{
		readonly RemoteHostSelector _BuildHost = new RemoteHostSelector { Mode = RemoteHostSelector.RemoteHostSelectorMode.NormalWithLocalHost, HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 300 };
		readonly CheckBox _SeparateDeploymentHost = new CheckBox { Content = "Deploy and debug on another machine:", Margin = new Thickness(0, 8, 0, 2) };
		readonly RemoteHostSelector _DeploymentHost = new RemoteHostSelector { Mode = RemoteHostSelector.RemoteHostSelectorMode.NormalWithLocalHost, HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 300 };
		/// <summary>
		/// _TransferSources and _DirectAccess share a group name, so checking one clears the other.
		/// ImportSettings always checks exactly one of them.
		/// </summary>
		readonly RadioButton _TransferSources = new RadioButton { Content = "Copy the sources to this directory on the build machine:", GroupName = "Sources", Margin = new Thickness(0, 8, 0, 2) };
		readonly TextBox _RemoteDirectory = new TextBox { Margin = new Thickness(20, 0, 0, 0) };
		readonly RadioButton _DirectAccess = new RadioButton { Content = "The build machine sees the project directory as:", GroupName = "Sources", Margin = new Thickness(0, 8, 0, 2) };
		readonly TextBox _DirectAccessDirectory = new TextBox { Margin = new Thickness(20, 0, 0, 0) };
		readonly CheckBox _SkipUnchanged = new CheckBox { Content = "Skip the build when no source files changed", Margin = new Thickness(0, 8, 0, 0) };
		readonly CheckBox _IgnoreTransferErrors = new CheckBox { Content = "Ignore file transfer errors", Margin = new Thickness(0, 4, 0, 0) };
		readonly CheckBox _RemoveOnClean = new CheckBox { Content = "Remove the remote directory when cleaning", Margin = new Thickness(0, 4, 0, 0) };
		readonly CheckBox _SkipDeploymentTests = new CheckBox { Content = "Skip the checks of the deployment machine", Margin = new Thickness(0, 4, 0, 0) };
		readonly CheckBox _AllowHostChange = new CheckBox { Content = "Allow running the main commands on another machine", Margin = new Thickness(0, 4, 0, 0) };
		readonly StackPanel _SourcePanel = new StackPanel();
		/// <summary>
		/// Holds the transfer command read by ImportSettings, or null when the project had none.
		/// ExportSettings starts from its ShallowClone, so options this page does not show are
		/// carried over.
		/// </summary>
		SourceTransferAction _OriginalTransfer;
		/// <summary>
		/// True only while ImportSettings fills the controls. The TextChanged and selector events
		/// it causes then update enabled state but are not reported as changes.
		/// </summary>
		bool _Loading;

		public LinuxProjectPropertyPage()
		{
			var panel = new StackPanel { Margin = new Thickness(8) };
			panel.Children.Add(new TextBlock { Text = "Build machine:", Margin = new Thickness(0, 0, 0, 2) });
			panel.Children.Add(_BuildHost);
			panel.Children.Add(_SeparateDeploymentHost);
			panel.Children.Add(_DeploymentHost);
			_SourcePanel.Children.Add(_TransferSources);
			_SourcePanel.Children.Add(_RemoteDirectory);
			_SourcePanel.Children.Add(_DirectAccess);
			_SourcePanel.Children.Add(_DirectAccessDirectory);
			panel.Children.Add(_SourcePanel);
			panel.Children.Add(_SkipUnchanged);
			panel.Children.Add(_IgnoreTransferErrors);
			panel.Children.Add(_RemoveOnClean);
			panel.Children.Add(_SkipDeploymentTests);
			panel.Children.Add(_AllowHostChange);
			Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

			_BuildHost.SettingsChanged += (s, e) => OnChanged();
			_DeploymentHost.SettingsChanged += (s, e) => OnChanged();
			RoutedEventHandler changed = (s, e) => OnChanged();
			// Click is raised by user clicks, not when ImportSettings sets IsChecked, so these
			// handlers react only to edits.
			foreach (var box in new System.Windows.Controls.Primitives.ToggleButton[] { _SeparateDeploymentHost, _TransferSources, _DirectAccess, _SkipUnchanged, _IgnoreTransferErrors, _RemoveOnClean, _SkipDeploymentTests, _AllowHostChange })
				box.Click += changed;
			_RemoteDirectory.TextChanged += (s, e) => OnChanged();
			_DirectAccessDirectory.TextChanged += (s, e) => OnChanged();
		}

		public UIElement WPFControl => this;
		public System.Windows.Forms.Control Control => null;
		public AutoSizeKind AutoSizeMode => AutoSizeKind.GrowAndShrink;
		public event SettingsChangedHandler SettingsChanged;

		void OnChanged()
		{
			UpdateEnabledState();
			if (!_Loading)
				SettingsChanged?.Invoke(this, ProjectOptionFlags.None);
		}

		void UpdateEnabledState()
		{
			_DeploymentHost.IsEnabled = _SeparateDeploymentHost.IsChecked == true;
			// Sources need to reach the build machine only when it is another machine.
			_SourcePanel.IsEnabled = RemoteHostSettings.IsValid(_BuildHost.Settings);
			_RemoteDirectory.IsEnabled = _TransferSources.IsChecked == true;
			_DirectAccessDirectory.IsEnabled = _DirectAccess.IsChecked == true;
		}

		public void ImportSettings(object settingsObject, object pendingChanges)
		{
			var settings = TypedCast.Cast<LinuxProjectSubsystemSettings>(settingsObject);
			try
			{
				_Loading = true;
				_BuildHost.Settings = settings.BuildHost;
				// A null deployment host means the program is deployed and debugged on the build
				// machine. The box is therefore checked only when a deployment host is set.
				_SeparateDeploymentHost.IsChecked = settings.DeploymentHost != null;
				_DeploymentHost.Settings = settings.DeploymentHost;
				_OriginalTransfer = settings.MainSourceTransferCommand;
				_DirectAccess.IsChecked = settings.DirectAccessDirectory != null;
				_TransferSources.IsChecked = settings.DirectAccessDirectory == null;
				_DirectAccessDirectory.Text = settings.DirectAccessDirectory ?? "";
				// The copy directory shows the default even when direct access is selected, so
				// switching to copying starts from a usable path.
				_RemoteDirectory.Text = settings.MainSourceTransferCommand?.RemoteDirectory ?? SourceTransferAction.DefaultRemoteDirectory;
				_SkipUnchanged.IsChecked = settings.SkipBuildIfNoSourceFilesChanged;
				_IgnoreTransferErrors.IsChecked = settings.IgnoreFileTransferErrors;
				_RemoveOnClean.IsChecked = settings.RemoveRemoteDirectoryOnClean;
				_SkipDeploymentTests.IsChecked = settings.SkipDeploymentTests;
				_AllowHostChange.IsChecked = settings.AllowChangingHostForMainCommands;
			}
			finally
			{
				_Loading = false;
			}
			// Setting IsChecked in code raises no Click. Without this call, the enabled state
			// would still follow the check boxes' previous values.
			UpdateEnabledState();
		}

		public void ExportSettings(object settingsObject, IProjectServiceHost host)
		{
			var settings = TypedCast.Cast<LinuxProjectSubsystemSettings>(settingsObject);
			var buildHost = _BuildHost.Settings;
			// This is the static object.Equals, compared before the assignment below. Two null
			// hosts count as unchanged; one null and one set host count as changed.
			bool hostChanged = !Equals(settings.BuildHost, buildHost);
			settings.BuildHost = buildHost;
			settings.DeploymentHost = _SeparateDeploymentHost.IsChecked == true ? _DeploymentHost.Settings : null;

			// Three cases follow, and each leaves at most one of DirectAccessDirectory and
			// MainSourceTransferCommand set.
			if (!RemoteHostSettings.IsValid(buildHost))
			{
				// The project builds here, in its own directory: nothing is copied.
				settings.DirectAccessDirectory = null;
				settings.MainSourceTransferCommand = null;
			}
			else if (_DirectAccess.IsChecked == true)
			{
				// A blank path is stored as null, which leaves both fields null. The next import
				// then selects copying instead of direct access.
				settings.DirectAccessDirectory = string.IsNullOrWhiteSpace(_DirectAccessDirectory.Text) ? null : _DirectAccessDirectory.Text.Trim();
				settings.MainSourceTransferCommand = null;
			}
			else
			{
				settings.DirectAccessDirectory = null;
				// For example, with no imported command and a blank directory box, a new
				// SourceTransferAction gets the build host and
				// SourceTransferAction.DefaultRemoteDirectory.
				var transfer = (SourceTransferAction)_OriginalTransfer?.ShallowClone() ?? new SourceTransferAction();
				transfer.RemoteHost = buildHost;
				transfer.RemoteDirectory = string.IsNullOrWhiteSpace(_RemoteDirectory.Text) ? SourceTransferAction.DefaultRemoteDirectory : _RemoteDirectory.Text.Trim();
				settings.MainSourceTransferCommand = transfer;
			}

			settings.SkipBuildIfNoSourceFilesChanged = _SkipUnchanged.IsChecked == true;
			settings.IgnoreFileTransferErrors = _IgnoreTransferErrors.IsChecked == true;
			settings.RemoveRemoteDirectoryOnClean = _RemoveOnClean.IsChecked == true;
			settings.SkipDeploymentTests = _SkipDeploymentTests.IsChecked == true;
			settings.AllowChangingHostForMainCommands = _AllowHostChange.IsChecked == true;

			// Another build machine means another toolchain environment.
			if (hostChanged)
				host.InvalidateToolchainDependentSettings();
		}

		/// <summary>
		/// Accepts any context and keeps none of it; the page reads everything from the settings
		/// object.
		/// </summary>
		public bool TryUpdateProjectContext(ProjectContext3 newProjectContext, ComponentPair ctx2)
		{
			return true;
		}

		internal class Stub : TypedCast.PathMappingValidatorBase, IPropertyPageProvider2
		{
			/// <summary>
			/// 1 &lt;&lt; 20 equals 0x100000, lower than the 0x180000 of the synchronized folders
			/// page and the 0x2C0000 or 0x700000 of the raw terminal page.
			/// </summary>
			public int SortOrder => 1 << 20;
			public System.Drawing.Image Icon => Properties.Resources.linuxIcon32;
			public string Title => "Project settings";
			public IPropertyPage CreatePropertyPage(ProjectContext3 newProjectContext, ComponentPair ctx2)
			{
				var page = new LinuxProjectPropertyPage();
				page.TryUpdateProjectContext(newProjectContext, ctx2);
				return page;
			}
		}
	}
}
