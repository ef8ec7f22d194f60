using System;
using System.Windows;
using System.Windows.Controls;
using VisualGDB.TestEngine;

namespace VisualGDB.Common_GUI.WPF.Property_pages
{
	/// <summary>
	/// The unit test framework of the project and the folder its files are kept in. A newly
	/// chosen framework is handed to the build step as a pending change, so that applying the
	/// changes adds the framework to the build and records it in the project's common settings;
	/// a build step that keeps no such state gets the choice written to the settings directly.
	/// </summary>
	internal class TestFrameworkPropertyPage : UserControl, IWpfHost, IPropertyPage
	{
		readonly TestFrameworkSelectionControl _Framework = new TestFrameworkSelectionControl { HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 300 };
		readonly TextBox _Subdirectory = new TextBox();
		ProjectContext3 _Context;
		string _ImportedFrameworkID;
		bool _Loading;

		public TestFrameworkPropertyPage()
		{
			var panel = new StackPanel { Margin = new Thickness(8) };
			panel.Children.Add(new TextBlock { Text = "Unit test framework:", Margin = new Thickness(0, 0, 0, 2) });
			panel.Children.Add(_Framework);
			panel.Children.Add(new TextBlock { Text = "Folder for the framework's files (relative to the project):", Margin = new Thickness(0, 8, 0, 2) });
			panel.Children.Add(_Subdirectory);
			Content = panel;

			_Framework.SelectedFrameworkChanged += (s, e) => OnChanged();
			_Subdirectory.TextChanged += (s, e) => OnChanged();
		}

		/// <summary>
		/// Whether the project subsystem builds programs that the test engine cannot run (kernel
		/// modules), or there is no project subsystem at all.
		/// </summary>
		public static bool IsUnsupportedProjectSubsystem(IRemoteSession session)
		{
			return session == null || session is LinuxKernelProjectSubsystem;
		}

		public UIElement WPFControl => this;
		public System.Windows.Forms.Control Control => null;
		public AutoSizeKind AutoSizeMode => AutoSizeKind.GrowAndShrink;
		public event SettingsChangedHandler SettingsChanged;

		void OnChanged()
		{
			if (!_Loading)
				SettingsChanged?.Invoke(this, ProjectOptionFlags.None);
		}

		VisualGDBCommonSettings CommonSettings => ((ProjectInfo2)_Context)?.CommonSettings;

		public void ImportSettings(object settingsObject, object pendingChanges)
		{
			try
			{
				_Loading = true;
				var pending = (pendingChanges ?? _Context?.PendingSettings?.Payload) as ToolchainDescriptorHolder;
				_ImportedFrameworkID = pending?.Descriptor?.Name ?? CommonSettings?.TestFrameworkID;
				_Framework.ProjectType = ((ProjectContext4)_Context)?.ToolchainKind ?? BSPEngine.ToolchainType.Unknown;
				_Framework.SelectedFrameworkID = _ImportedFrameworkID;
				_Subdirectory.Text = CommonSettings?.TestFrameworkSubdirectory ?? TestFrameworkDefinition.DefaultTestFrameworkSubdirectory;
			}
			finally
			{
				_Loading = false;
			}
		}

		public void ExportSettings(object settingsObject, IProjectServiceHost host)
		{
			if (_Context == null)
				return;

			string id = _Framework.SelectedFrameworkID;
			string subdirectory = string.IsNullOrWhiteSpace(_Subdirectory.Text) ? TestFrameworkDefinition.DefaultTestFrameworkSubdirectory : _Subdirectory.Text.Trim();

			var settings = _Context.ProjectSettings2;
			var common = CommonSettings;
			if (common == null && settings != null && (id != null || subdirectory != TestFrameworkDefinition.DefaultTestFrameworkSubdirectory))
			{
				common = settings.CommonSettings = new VisualGDBCommonSettings();
				_Context.CommonSettings = common;
			}
			if (common != null)
				common.TestFrameworkSubdirectory = subdirectory;

			if (id == _ImportedFrameworkID)
				return;

			var holder = _Context.PendingSettings.Payload as ToolchainDescriptorHolder ?? _Context.Subsystem?.GetState() as ToolchainDescriptorHolder;
			if (holder != null && id != null)
			{
				// The build step applies the framework (its files, flags and the common settings)
				// when the pending changes are applied.
				holder.Descriptor = new ToolchainDescriptor { Name = id, Properties = null };
				_Context.PendingSettings.Payload = holder;
			}
			else if (common != null)
			{
				common.TestFrameworkID = id;
				common.TestFrameworkSettings = null;
			}
			_ImportedFrameworkID = id;
			host.InvalidateToolchainDependentSettings();
		}

		public bool TryUpdateProjectContext(ProjectContext3 newProjectContext, ComponentPair ctx2)
		{
			_Context = newProjectContext;
			return true;
		}

		internal class Stub : TypedCast.PathMappingValidatorBase, IPropertyPageProvider2
		{
			public int SortOrder => 0x240000;
			public System.Drawing.Image Icon => Properties.Resources.test32;
			public string Title => "Unit Tests";
			public IPropertyPage CreatePropertyPage(ProjectContext3 newProjectContext, ComponentPair ctx2)
			{
				var page = new TestFrameworkPropertyPage();
				page.TryUpdateProjectContext(newProjectContext, ctx2);
				return page;
			}
		}
	}
}
