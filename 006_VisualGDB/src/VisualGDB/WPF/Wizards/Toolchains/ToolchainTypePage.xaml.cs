/*
 * Wizard page titled "Toolchain Type", where the user picks a Linux or an embedded toolchain and
 * enters its path. The two type flags exclude each other, and every change to a flag or to the
 * path revalidates the page. The reuse option starts checked but hidden. The controller is created
 * before InitializeComponent and is not set as the data context here.
 */
using BSPEngine;
using System;
using System.Windows;
using System.Windows.Controls;
using VisualGDB.Wizard.Toolchains;

namespace VisualGDB.WPF.Wizards.Toolchains
{
	internal partial class ToolchainTypePage : UserControl
	{

		public ControllerImpl Controller { get; }
		public ToolchainTypePage()
		{
			Controller = new ControllerImpl(this);
			InitializeComponent();
		}

		public class ControllerImpl : WPFWizardPageController
		{
			bool _IsLinuxToolchain;
			bool _IsEmbeddedToolchain;
			string _ToolchainPath;
			bool _ShowReuseCheckbox = false;
			bool _ReuseToolchainFile = true;

			public ControllerImpl(UIElement control)
				: base(control, "Toolchain Type")
			{
			}

			public bool IsLinuxToolchain
			{
				get
				{
					return _IsLinuxToolchain;
				}

				set
				{
					_IsLinuxToolchain = value;
					OnPropertyChanged(nameof(IsLinuxToolchain));
					// Setting one flag true clears the other. The nested setter gets false, so it
					// does not recurse back. Setting a flag false leaves the other alone, so both
					// can end up false, and validation rejects that.
					if (value)
						IsEmbeddedToolchain = false;
					RaiseInputsValidChangedEvent();
				}
			}

			public bool IsEmbeddedToolchain
			{
				get
				{
					return _IsEmbeddedToolchain;
				}

				set
				{
					_IsEmbeddedToolchain = value;
					OnPropertyChanged(nameof(IsEmbeddedToolchain));
					if (value)
						IsLinuxToolchain = false;
					RaiseInputsValidChangedEvent();
				}
			}

			public string ToolchainPath
			{
				get
				{
					return _ToolchainPath;
				}

				set
				{
					_ToolchainPath = value;
					OnPropertyChanged(nameof(ToolchainPath));
					RaiseInputsValidChangedEvent();
				}
			}

			public bool ReuseToolchainFile
			{
				get
				{
					return _ReuseToolchainFile;
				}

				set
				{
					_ReuseToolchainFile = value;
					OnPropertyChanged(nameof(ReuseToolchainFile));
				}
			}

			public bool ShowReuseCheckbox
			{
				get
				{
					return _ShowReuseCheckbox;
				}

				set
				{
					_ShowReuseCheckbox = value;
					OnPropertyChanged(nameof(ShowReuseCheckbox));
				}
			}

			/// <summary>
			/// The type is checked before the path. The path is only checked for being non-empty,
			/// not for existing.
			/// </summary>
			public override string CheckInputsAndReturnErrorIfAny()
			{
				if (!IsEmbeddedToolchain && !IsLinuxToolchain)
					return "Please select the toolchain type";
				if (string.IsNullOrEmpty(ToolchainPath))
					return "Please enter the path to the toolchain";
				return base.CheckInputsAndReturnErrorIfAny();
			}

			public override void CommitPage(PageBase.CommitMode commitMode)
			{
				base.CommitPage(commitMode);
			}
		}

		private void Help_Click(object sender, RoutedEventArgs e)
		{
			HelpLauncher.OpenHelp(HelpLauncher.HelpTopic.ImportToolchain);
		}
	}
}
