/*
 * Wizard page for choosing a Windows toolchain. The controller wraps a selection controller built
 * for a Windows target with no remote host and passes on its change notifications. Validation
 * requires a selected toolchain whose GCC, Make, AR and GDB files exist after variable expansion,
 * unless missing tools are ignored. On Finish it saves the selection to the registry and runs a
 * toolchain test only if no result is cached. It also writes an MSBuild profile when the build
 * helper asks for it. Any change to the selection, or a compatible ConfigureExtra check, clears
 * the cached result.
 */
using BSPEngine;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using ZalmeZa.Commands;
using VisualGDB.Wizard.Toolchains;
using VisualGDB.Backend.NewToolchainEngine;
using ToolchainSelectionController = VisualGDB.Common_GUI.WPF.AdvancedToolchainSelectionControl.Controller;

namespace VisualGDB.WPF.Wizards.Windows
{
	internal partial class WindowsToolchainSelectionPage : UserControl
	{
		public readonly ControllerImpl Controller;

		public WindowsToolchainSelectionPage()
		{
			InitializeComponent();
			DataContext = Controller = new ControllerImpl(this);
		}

		private void ShowToolchainHelp_Click(object sender, RoutedEventArgs e)
		{
			HostHelpers.OpenWebUrl("http://toolchains.example/toolchains");
		}

		private void ConfigureExtra_Click(object sender, RoutedEventArgs e)
		{
			Controller.ConfigureExtra();
		}

		public class ControllerImpl : WPFWizardPageController
		{
			string _ConfigurationHint;
			bool _UseMSBuild;
			IToolchainValidator _ProjectHelper;
			ToolchainSelectionController _ToolchainController;
			bool _IgnoreMissingTools;

			public string ConfigurationHint
			{
				get
				{
					return _ConfigurationHint;
				}

				set
				{
					_ConfigurationHint = value;
					OnPropertyChanged(nameof(ConfigurationHint));
				}
			}

			/// <summary>
			/// One resolver is shared by the file checks, the toolchain test context and the
			/// MSBuild profile writer.
			/// </summary>
			readonly VariableManager _VarMgr = new BuildVariableResolver();

			public ControllerImpl(WindowsToolchainSelectionPage page)
				: base(page, "Toolchain")
			{
				// The value is assigned through the property setter so that its PropertyChanged
				// subscription is made.
				ToolchainController = new ToolchainSelectionController(new BuildTarget(ToolchainType.Windows, (RemoteHostSettings)null), DefaultSettings.Instance, null);
			}

			public ToolchainTester2.ToolchainTestOutcome ToolchainTestResult { get; private set; }

			public Backend.NewToolchainEngine.ManagedToolchain SelectedToolchain
			{
				get
				{
					return ToolchainController?.SelectedToolchain as Backend.NewToolchainEngine.ManagedToolchain;
				}

				set
				{
					ToolchainController?.SelectSpecificToolchain(value);
				}
			}

			public ToolchainSelectionController ToolchainController
			{
				get
				{
					return _ToolchainController;
				}

				set
				{
					_ToolchainController = value;
					if (value != null)
						value.PropertyChanged += ToolchainController_PropertyChanged;
					OnPropertyChanged(nameof(ToolchainController));
				}
			}

			public bool IgnoreMissingTools
			{
				get
				{
					return _IgnoreMissingTools;
				}

				set
				{
					_IgnoreMissingTools = value;
					OnPropertyChanged(nameof(IgnoreMissingTools));
					RaiseInputsValidChangedEvent();
				}
			}

			/// <summary>
			/// Passes the inner property name on with a "ToolchainController." prefix and clears
			/// the cached test, so the next Finish tests the toolchain again.
			/// </summary>
			private void ToolchainController_PropertyChanged(object sender, PropertyChangedEventArgs e)
			{
				OnPropertyChanged("ToolchainController." + e.PropertyName);
				ToolchainTestResult = null;
				RaiseInputsValidChangedEvent();
				RaiseUpdatePageVisibilityEvent();
			}

			/// <summary>
			/// Variables are expanded first. An empty expansion or any exception counts as missing.
			/// </summary>
			protected bool Exists(string fn)
			{
				try
				{
					fn = _VarMgr.Transform(fn);
					if (string.IsNullOrEmpty(fn))
						return false;
					return File.Exists(fn);
				}
				catch
				{
					return false;
				}
			}

			/// <summary>
			/// With no selection, all four names are returned. Otherwise names are listed in check
			/// order: if GCC and GDB are missing, the result is "GCC, GDB". Null means every tool
			/// was found.
			/// </summary>
			protected string GetMissingToolNames()
			{
				if (SelectedToolchain == null)
					return "GCC, GDB, AR, Make";

				List<string> missingTools = new List<string>();
				ToolchainDefinition toolchain = SelectedToolchain.ComputedToolchain;
				if (!Exists(toolchain.GCC))
					missingTools.Add("GCC");
				if (!Exists(toolchain.Make))
					missingTools.Add("Make");
				if (!Exists(toolchain.AR))
					missingTools.Add("AR");
				if (!Exists(toolchain.GDB))
					missingTools.Add("GDB");

				if (missingTools.Count == 0)
					return null;
				return string.Join(", ", missingTools.ToArray());
			}

			public void SetBuildHelper(IToolchainValidator helper, bool isMSBuild = false)
			{
				_ProjectHelper = helper;
				ConfigurationHint = _ProjectHelper?.Name;
				_UseMSBuild = isMSBuild;
			}

			/// <summary>
			/// Any exception from the lookups is turned into the error message, not thrown.
			/// </summary>
			public override string CheckInputsAndReturnErrorIfAny()
			{
				try
				{
					if (SelectedToolchain == null)
						return "Please select a toolchain!";

					string missingTools = GetMissingToolNames();
					if (missingTools != null && !IgnoreMissingTools)
						return "The following tools cannot be found: " + missingTools;

					return null;
				}
				catch (Exception ex)
				{
					return ex.Message;
				}
			}

			/// <summary>
			/// Only Finish mode saves or tests; the base commit runs for every mode afterwards. A
			/// null LanguageStandard leaves the flags at Default.
			/// </summary>
			public override void CommitPage(PageBase.CommitMode commitMode)
			{
				if (commitMode == PageBase.CommitMode.Finish)
				{
					ToolchainController.SaveToRegistry();
					if (ToolchainTestResult == null)
					{
						ToolFlags flags = ToolFlags.Default;
						LanguageStandard?.Apply(ref flags);
						ToolchainTestResult = WindowsProjectSubsystem.GetToolchainInfo(new ToolchainContext(null, null, _VarMgr, SelectedToolchain, flags, null, null, null, _ProjectHelper, false));
						if (HostHelpers.AppServices.ShowDiagnostics)
							MessageDialogs.ShowTestCompleted();
					}

					if (_UseMSBuild)
						MSBuildPropsWriter.SaveToolchainProfile(SelectedToolchain, null, _VarMgr, false);
				}
				base.CommitPage(commitMode);
			}

			/// <summary>
			/// Does nothing without a build helper. The target controller is disposed by the using
			/// block. A compatible result clears the cached test so Finish runs it again. Errors,
			/// including a missing toolchain, are reported in a dialog.
			/// </summary>
			public void ConfigureExtra()
			{
				if (_ProjectHelper == null)
					return;

				try
				{
					ToolchainDefinition toolchain = SelectedToolchain?.ComputedToolchain;
					if (toolchain == null)
						throw new Exception("Please select a valid toolchain");

					using (TargetController controller = TargetController.Create())
					{
						if (_ProjectHelper.IsCompatible(controller, controller, toolchain))
							ToolchainTestResult = null;
					}
				}
				catch (Exception ex)
				{
					MessageDialogs.ReportUnhandled(ex, true);
				}
			}

			public IFileTransferSettings BuildSubsystemSettings
			{
				get
				{
					// Asks the helper for a new settings object on each read; returns null when no
					// helper is set.
					return _ProjectHelper?.Create();
				}
			}

			public VisualGDB.Wizard.Windows.CLanguageStandard LanguageStandard { get; set; }
		}
	}
}
