using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace VisualGDB.WPF.Wizards.Common
{
	/// <summary>
	/// First page of the new-configuration wizards: the name of the new configuration, debug or
	/// release, and whether it reuses the project's own build files or gets a new project of a
	/// chosen type (Make, CMake...). With offerMSBuild, the configuration can also be an MSBuild one.
	/// </summary>
	internal class NewConfigurationSummaryPage : UserControl
	{
		public ControllerImpl Controller { get; }

		public NewConfigurationSummaryPage(bool offerMSBuild)
		{
			Controller = new ControllerImpl(this, offerMSBuild);
			DataContext = Controller;
		}

		public class ControllerImpl : WPFWizardPageController
		{
			readonly TextBox _Name = new TextBox { Margin = new Thickness(0, 2, 0, 8) };
			readonly RadioButton _Debug = new RadioButton { Content = "Debug configuration", IsChecked = true, GroupName = "Kind" };
			readonly RadioButton _Release = new RadioButton { Content = "Release configuration", GroupName = "Kind", Margin = new Thickness(0, 0, 0, 8) };
			readonly RadioButton _UseExisting = new RadioButton { Content = "Use the build files the project already has", GroupName = "Project" };
			readonly RadioButton _CreateNew = new RadioButton { Content = "Create a new build project of this type:", GroupName = "Project" };
			readonly ComboBox _Factories = new ComboBox { Margin = new Thickness(20, 2, 0, 8) };
			readonly CheckBox _UseMSBuild = new CheckBox { Content = "Build with MSBuild" };
			IBuildSubsystemFactory _ExistingProject;

			public ControllerImpl(NewConfigurationSummaryPage page, bool offerMSBuild)
				: base(page, "New Configuration")
			{
				var panel = new StackPanel { Margin = new Thickness(10) };
				panel.Children.Add(new Label { Content = "Configuration name:", Padding = new Thickness(0) });
				panel.Children.Add(_Name);
				panel.Children.Add(_Debug);
				panel.Children.Add(_Release);
				panel.Children.Add(_UseExisting);
				panel.Children.Add(_CreateNew);
				panel.Children.Add(_Factories);
				if (offerMSBuild)
					panel.Children.Add(_UseMSBuild);
				page.Content = panel;

				_Name.TextChanged += delegate { RaiseInputsValidChangedEvent(); };
				_UseExisting.Checked += delegate { _Factories.IsEnabled = false; RaiseInputsValidChangedEvent(); };
				_CreateNew.Checked += delegate { _Factories.IsEnabled = true; RaiseInputsValidChangedEvent(); };
				_Factories.SelectionChanged += delegate { RaiseInputsValidChangedEvent(); };
			}

			/// <summary>
			/// Fills the page: the proposed name, the project's own build files (reused by default
			/// when there are any) and the project types a new build project can be made of.
			/// </summary>
			public void LoadSettings(string configurationName, ConfigurationSettings extensionSettings, List<IProjectTargetResolver> factories)
			{
				_Name.Text = configurationName ?? "";
				_ExistingProject = extensionSettings?.ProjectContext;
				_Factories.ItemsSource = factories;
				if (_Factories.SelectedIndex < 0 && factories != null && factories.Count > 0)
					_Factories.SelectedIndex = 0;
				_UseExisting.IsEnabled = _ExistingProject != null;
				if (_ExistingProject != null)
					_UseExisting.IsChecked = true;
				else
					_CreateNew.IsChecked = true;
				RaiseInputsValidChangedEvent();
			}

			/// <summary>What the user chose; exactly one of ExistingProject and Factory is set.</summary>
			public NewConfigurationSummary GetSettings()
			{
				bool useExisting = _UseExisting.IsChecked == true && _ExistingProject != null;
				return new NewConfigurationSummary
				{
					ConfigurationName = _Name.Text.Trim(),
					IsDebugConfiguration = _Debug.IsChecked == true,
					ExistingProject = useExisting ? _ExistingProject : null,
					Factory = useExisting ? null : _Factories.SelectedItem as IProjectTargetResolver,
					UseMSBuild = _UseMSBuild.IsChecked == true,
				};
			}

			public override string CheckInputsAndReturnErrorIfAny()
			{
				string name = _Name.Text.Trim();
				if (name == "")
					return "Please enter the name of the new configuration";
				if (name.IndexOfAny(new[] { '|', '\\', '/', '"' }) != -1)
					return "The configuration name cannot contain |, \\, / or \"";
				if (_UseExisting.IsChecked != true && !(_Factories.SelectedItem is IProjectTargetResolver))
					return "Please select the type of the new build project";
				return null;
			}
		}
	}
}
