/*
 * Shows a modal dialog for editing each virtual machine engine's tool directory and VM base
 * directory, and writes them back to the engines when OK is pressed. Run builds the window, whose
 * ControllerImpl wraps each engine in a VMEngineWrapper that copies the engine's current
 * directories into bindable properties. On OK, ControllerImpl.Complete validates and writes each
 * wrapper back in turn. Any exception cancels the close and is reported, so the dialog stays open.
 * Run returns true only if the dialog was confirmed and some engine's existing VM base directory
 * actually changed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;
using GDBController;
using VelmeNex.WPF.Basics;
using VirtualMachineController;
using VirtualMachineController.Interfaces;
using VisualGDB.GUI.WPF;
using MeldeTia.Tools;
using VelmeNex.WPF.FilesAndLists;
using System.IO;
using VisualGDB.Backend;

namespace VisualGDB.WPF.Qemu
{
	internal partial class GlobalVMSettingsWindow : Window
	{
		/// <summary>
		/// Set only by the OK handler, from the changed flag that ControllerImpl.Complete returns.
		/// </summary>
		private bool _SettingsChanged;

		public GlobalVMSettingsWindow(IVirtualMachineEngine[] engines)
		{
			// Controller is assigned before InitializeComponent, so it already exists when the
			// XAML is loaded.
			Controller = new ControllerImpl(engines);
			InitializeComponent();
			AdvancedMessageBox.FixWindowParent(this);
		}

		public static bool Run(params IVirtualMachineEngine[] engines)
		{
			var wnd = new GlobalVMSettingsWindow(engines);
			// Cancelling or closing returns false without touching the engines, because Complete
			// runs only from the OK handler.
			if (HostHelpers.ShowWindowDialog(wnd) != true)
				return false;

			return wnd._SettingsChanged;
		}

		public ControllerImpl Controller { get; }

		#region Custom Event Handlers
		private void OKCancelBar_OKClicked(object sender, VisualGDB.Common_GUI.WPF.OKCancelBar.CancellableEventArgs e)
		{
			try
			{
				_SettingsChanged = Controller.Complete();
			}
			catch (Exception ex)
			{
				// Cancel keeps the dialog open so the user can fill in the missing directory.
				// Engines earlier in the list may already have been written by then.
				e.Cancel = true;
				MessageDialogs.HandleException(ex);
			}
		}

		private void Install_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// The button's DataContext is the wrapper of its own engine. After installing, the
				// directories are read again so the fields show whatever the install set.
				var eng = (sender as FrameworkElement)?.DataContext as ControllerImpl.VMEngineWrapper;
				eng.Engine.Install();
				eng.RefreshDirectories();
			}
			catch (Exception ex)
			{
				MessageDialogs.HandleException(ex);
			}
		}

		private void FileSelector_MapPath(object sender, MapPathEventArgs e)
		{
			var eng = (sender as FrameworkElement)?.DataContext as ControllerImpl.VMEngineWrapper;
			// The text box holds a directory while the file dialog works on the executable.
			// Browsing to C:\tools\tool.exe shows C:\tools, and C:\tools is turned back into
			// C:\tools\ plus MainExecutableName before browsing.
			if (e.Direction == PathMapDirection.BrowseToTextBox)
				e.Path = System.IO.Path.GetDirectoryName(e.Path);
			else
				e.Path = System.IO.Path.Combine(e.Path, eng.Engine.MainExecutableName);
		}
		#endregion

		public class ControllerImpl : NotifyPropertyChangedImpl
		{
			public string IntroText { get; }
			public string Title { get; }

			const string LinuxKernelText = " and debug the Linux kernel running on them";

			public ControllerImpl(IVirtualMachineEngine[] engines)
			{
				IntroText = "VisualKernel can automatically manage virtual machines for you" + LinuxKernelText + ". You can configure global VM settings below:";
				if (engines.Length == 1)
					Title = engines[0].UserFriendlyName + " Settings";
				else
					Title = "Virtual Machine Settings";

				// With a single engine, the title names that engine and its tool directory becomes
				// mandatory. With several engines, each tool directory may be left empty.
				Engines = engines.ArraySelect(e => new VMEngineWrapper(e, engines.Length == 1));
			}

			public VMEngineWrapper[] Engines { get; }

			internal bool Complete()
			{
				// Each wrapper can set the shared flag through ref, and none of them ever clears
				// it.
				bool changed = false;
				foreach (var engine in Engines)
					engine.Complete(ref changed);
				return changed;
			}

			public class VMEngineWrapper : NotifyPropertyChangedImpl
			{
				private bool _Mandatory;
				public readonly IVirtualMachineEngine Engine;
				private string _ToolDirectory;
				private string _VMBaseDirectory;

				public VMEngineWrapper(IVirtualMachineEngine e, bool mandatory)
				{
					Engine = e;
					_Mandatory = mandatory;
					RefreshDirectories();
				}

				public string DirectoryPrompt => Engine.UserFriendlyName + " Directory";
				public string Header => Engine.UserFriendlyName + " Settings";
				public string Filter => Engine.MainExecutableName + "|" + Engine.MainExecutableName;
				public bool CanInstall => Engine.CanAutoInstall;
				public override string ToString() => Engine.UserFriendlyName;

				public string ToolDirectory { get => _ToolDirectory; set { _ToolDirectory = value; OnPropertyChanged(nameof(ToolDirectory)); } }
				public string VMBaseDirectory { get => _VMBaseDirectory; set { _VMBaseDirectory = value; OnPropertyChanged(nameof(VMBaseDirectory)); } }

				internal void RefreshDirectories()
				{
					ToolDirectory = Engine.ToolDirectory;
					VMBaseDirectory = Engine.BaseVMDirectory;
				}

				public void Complete(ref bool changed)
				{
					if (string.IsNullOrEmpty(VMBaseDirectory))
						throw new Exception("Please specify the VM base directory");

					var curVMBase = Engine.BaseVMDirectory;
					// A null current value counts as first-time setup: it is stored but not
					// reported as a change. The comparison ignores case, so C:\VMs against c:\vms
					// is not a change.
					if (curVMBase == null)
						Engine.BaseVMDirectory = VMBaseDirectory;
					else if (!PathUtils.FilesAreEqual_IgnoreCase(curVMBase, VMBaseDirectory))
					{
						changed = true;
						Engine.BaseVMDirectory = VMBaseDirectory;
					}
				
					if (string.IsNullOrEmpty(ToolDirectory) && _Mandatory)
						throw new Exception("Please specify the " + Engine.UserFriendlyName + " directory");

					// The tool directory is always written back, and changing it never sets
					// changed.
					Engine.ToolDirectory = ToolDirectory;
				}
			}
		}
	}
}
