/*
 * Provides a WPF control for choosing an SDK checkout recorded in IDFCheckouts.xml inside the
 * selected toolchain's directory. The Toolchain, CheckoutType and SelectedCheckout dependency
 * properties drive a ControllerImpl, which loads and filters the list; its selection flows back to
 * the dependency property, with the _UpdateInProgress counter keeping the two directions from
 * re-triggering each other. The controller also adds located or downloaded checkouts and removes
 * them after confirmation, rewriting the XML each time. Static helpers convert paths between
 * Windows and cygdrive/MinGW form and build or run git command lines.
 */
using Microsoft.Win32;
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using VelmeNex.WPF.Basics;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDBProjectHelpers;

namespace VisualGDB.WPF.Embedded
{
	/// <summary>
	/// Interaction logic for IDFCheckoutSelector.xaml
	/// </summary>
	public partial class IDFCheckoutSelector : UserControl
	{
		public static readonly DependencyProperty CheckoutTypeProperty = DependencyProperty.Register(nameof(CheckoutType), typeof(IDFCheckoutDatabase.SDKType), typeof(IDFCheckoutSelector), new PropertyMetadata(IDFCheckoutDatabase.SDKType.Any));
		public static readonly DependencyProperty ToolchainProperty = DependencyProperty.Register(nameof(Toolchain), typeof(ISelectableToolchain), typeof(IDFCheckoutSelector), new PropertyMetadata(null));
		public static readonly DependencyProperty SelectedCheckoutProperty = DependencyProperty.Register(nameof(SelectedCheckout), typeof(IDFCheckoutDatabase.IDFCheckout), typeof(IDFCheckoutSelector), new PropertyMetadata(null));

		public IDFCheckoutSelector()
		{
			// The controller is created and subscribed before InitializeComponent, so Controller
			// is never null while the XAML is being set up.
			Controller = new ControllerImpl();
			Controller.PropertyChanged += Controller_PropertyChanged;
			InitializeComponent();
		}

		public IDFCheckoutDatabase.SDKType CheckoutType
		{
			get { return (IDFCheckoutDatabase.SDKType)GetValue(CheckoutTypeProperty); }
			set { SetValue(CheckoutTypeProperty, value); }
		}

		int _UpdateInProgress;
		private void Controller_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			// Pushes only when the values differ, and raises the counter first so the resulting
			// SelectedCheckoutProperty change is not sent back to the controller as another
			// reload.
			if (e.PropertyName == nameof(SelectedCheckout) && !object.Equals(SelectedCheckout, Controller.SelectedCheckout))
			{
				try
				{
					_UpdateInProgress++;
					BindingTarget.SetValueOrBind(this, SelectedCheckoutProperty, Controller.SelectedCheckout, SetValueOptions.Current);
				}
				finally
				{
					_UpdateInProgress--;
				}
			}
		}

		public ControllerImpl Controller { get; }

		public static string Win32PathToRelativeCygwinPath(string toolchainLocation, string dir, bool isCygwin)
		{
			// For a dir inside the toolchain directory the result is relative with forward
			// slashes, e.g. toolchain C:\SysGCC\esp32 and dir C:\SysGCC\esp32\esp-idf\v5 give
			// "esp-idf/v5".
			string relative = PathUtils.GetRelativePath(toolchainLocation, dir, false);
			// A rooted result or one starting with ".." means dir lies outside the toolchain
			// directory, so the absolute path is written in cygdrive or MinGW form instead, chosen
			// by isCygwin.
			if (System.IO.Path.IsPathRooted(relative) || relative.StartsWith(".."))
			{
				relative = VisualGDBProjectHelpers.SourceDirMapping.ConvertWindowsLikePathToCygdriveOrMinGWForm(dir, isCygwin);
			}
			else
				relative = relative.Replace('\\', '/');

			return relative;
		}

		/// <summary>
		/// The inverse of Win32PathToRelativeCygwinPath: a cygdrive or MinGW absolute path (e.g.
		/// "/cygdrive/c/esp/idf" or "/c/esp/idf") becomes "C:\esp\idf", and a path relative to the
		/// toolchain directory is joined to it.
		/// </summary>
		public static string RelativeCygwinPathToWin32Path(string toolchainLocation, string dir)
		{
			if (dir.StartsWith("/"))
				return VisualGDBProjectHelpers.SourceDirMapping.ConvertCygdriveOrMinGWPathToWindowsForm(dir);
			return System.IO.Path.Combine(toolchainLocation, dir.Replace('/', '\\'));
		}

		public static ZalmeZa.Commands.CommandLineAction BuildGitAction(EspressifToolchainInfo info, string dir, string args)
		{
			string command;
			ZalmeZa.Commands.CommandLineAction result;
			// Three layouts are handled: stand-alone tools use a git found on the machine, a
			// toolchain with bin\git.exe runs it directly, and otherwise git runs inside the
			// toolchain's bash.
			if (info.UsesStandAloneTools)
			{
				command = GitProgressReporter.FindGitExecutable(GitProgressReporter.MissingGitBehavior.AskToLocate);
				result = new ZalmeZa.Commands.CommandLineAction { Command = command, Arguments = args, WorkingDirectory = dir };
			}
			else
			{
				command = info.ToolchainDir + "\\bin";
				if (!System.IO.File.Exists(command + "\\git.exe"))
				{
					command = info.ToolchainDir + "\\usr\\bin";
					string cdDir = "";
					if (!string.IsNullOrEmpty(dir))
						cdDir = "cd '" + dir.Replace('\\', '/').Replace("'", "'\\''") + "' && ";
					// --login sets up the shell environment before -c runs the cd and git
					// commands; args is inserted as written inside the double-quoted command.
					result = new ZalmeZa.Commands.CommandLineAction { Command = command + "\\bash.exe", Arguments = "--login -c \"" + cdDir + "git " + args + "\"", WorkingDirectory = dir };
				}
				else
				{
					var env = new ZalmeZa.Commands.ModifiedEnvirionment();
					// The toolchain's bin directory is placed ahead of the %PATH% reference so its
					// own tools take precedence; EnvironmentPatcher then adds further tool
					// settings.
					env.Records.Add(new ZalmeZa.Commands.ModifiedEnvirionment.Record("PATH", command + ";%PATH%"));
					EnvironmentPatcher.SetupToolsEnvironment(ref env);
					result = new ZalmeZa.Commands.CommandLineAction { Command = command + "\\git.exe", Arguments = args, WorkingDirectory = dir, Environment = env };
				}
			}

			// Proxy settings are applied to the environment of whichever action was built, in all
			// three cases.
			PythonEnvironments.ApplyProxySettings(ref result.Environment);
			return result;
		}

		public static List<string> RunGitAndGetOutput(EspressifToolchainInfo info, string dir, string args, OutputLineHandler2 additionalOutputHandler = null)
		{
			var runner = TargetController.Create();
			var action = BuildGitAction(info, dir, args);

			return runner.ExecuteCapture(out var iid, action.Command, action.Arguments, action.WorkingDirectory, action.Environment, -1, true, VisualGDBExtensibility.CommandFlags.None, additionalOutputHandler);
		}

		public ISelectableToolchain Toolchain
		{
			get { return (ISelectableToolchain)GetValue(ToolchainProperty); }
			set { SetValue(ToolchainProperty, value); }
		}

		public IDFCheckoutDatabase.IDFCheckout SelectedCheckout
		{
			get { return (IDFCheckoutDatabase.IDFCheckout)GetValue(SelectedCheckoutProperty); }
			set { SetValue(SelectedCheckoutProperty, value); }
		}

		/// <summary>
		/// A plain CLR property, so changing it does not reload the list; it is read only on the
		/// next reload triggered by a dependency property.
		/// </summary>
		public bool CreateStubsForMissingItems { get; set; }

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			// Toolchain and type changes always reload, keeping the current selection as the
			// preferred match; the controller's new selection then reaches SelectedCheckout
			// through Controller_PropertyChanged.
			if (e.Property == ToolchainProperty || e.Property == CheckoutTypeProperty)
				Controller.UpdateToolchain(Toolchain as ManagedToolchain, SelectedCheckout, CreateStubsForMissingItems, CheckoutType);
			else if (e.Property == SelectedCheckoutProperty && _UpdateInProgress == 0)
			{
				try
				{
					// A selection set from outside reloads the list with e.NewValue as the
					// preferred match; the counter stops the controller's echo from starting
					// another reload.
					_UpdateInProgress++;
					Controller.UpdateToolchain(Toolchain as ManagedToolchain, e.NewValue as IDFCheckoutDatabase.IDFCheckout, CreateStubsForMissingItems, CheckoutType);
				}
				finally
				{
					_UpdateInProgress--;
				}
			}
		}

		private void AdvancedComboBox_CustomDeleteHandler(object obj)
		{
			Controller.DeleteCheckoutInteractively(obj as IDFCheckoutDatabase.IDFCheckout);
		}

		private void LocateCheckout_Click(object sender, RoutedEventArgs e)
		{
			Controller.LocateCheckout();
		}

		private void AddCheckout_Click(object sender, RoutedEventArgs e)
		{
			Controller.AddCheckout();
		}

		public class ControllerImpl : NotifyPropertyChangedImpl
		{
			IDFCheckoutDatabase.IDFCheckout[] _Checkouts;
			public IDFCheckoutDatabase.IDFCheckout[] Checkouts
			{
				get { return _Checkouts; }
				set { _Checkouts = value; OnPropertyChanged(nameof(Checkouts)); }
			}

			public string LocateExistingText { get => "Locate an existing " + IDFCheckoutDatabase.FormatSDKType(_TypeFilter) + " checkout"; }
			public string DownloadNewText { get => "Clone an " + IDFCheckoutDatabase.FormatSDKType(_TypeFilter) + " release from Github"; }

			IDFCheckoutDatabase.IDFCheckout _SelectedCheckout;
			public IDFCheckoutDatabase.IDFCheckout SelectedCheckout
			{
				get => _SelectedCheckout;
				set
				{ _SelectedCheckout = value; OnPropertyChanged(nameof(SelectedCheckout)); }
			}

			IDFCheckoutDatabase.SDKType _TypeFilter;
			EspressifToolchainInfo _Context;
			/// <summary>
			/// The filter must be stored before reloading because UpdateCheckouts filters by it.
			/// </summary>
			public void UpdateToolchain(ManagedToolchain toolchain, IDFCheckoutDatabase.IDFCheckout selectedCheckout, bool createStubsForMissingItems, IDFCheckoutDatabase.SDKType checkoutType)
			{
				_TypeFilter = checkoutType;
				_Context = new EspressifToolchainInfo(toolchain);
				UpdateCheckouts(selectedCheckout, createStubsForMissingItems);
			}

			void UpdateCheckouts(IDFCheckoutDatabase.IDFCheckout newCheckout = null, bool createStubsForMissingItems = false)
			{
				IDFCheckoutDatabase.IDFCheckout[] checkouts = null;
				// Without a toolchain directory, without the XML file, or if loading throws,
				// checkouts stays null, so both Checkouts and SelectedCheckout become null.
				if (_Context.ToolchainDir != null)
				{
					try
					{
						var dbPath = System.IO.Path.Combine(_Context.ToolchainDir, "IDFCheckouts.xml");
						if (System.IO.File.Exists(dbPath))
						{
							var db = BSPEngine.XmlTools.LoadObject<IDFCheckoutDatabase>(dbPath);
							checkouts = db.Checkouts.ToArray();
							if (_TypeFilter != IDFCheckoutDatabase.SDKType.Any)
								checkouts = checkouts.ArrayWhere(c => c.Type == _TypeFilter);
						}
					}
					catch
					{ }
				}

				IDFCheckoutDatabase.IDFCheckout selected = null;
				if (checkouts != null)
				{
					// With stubs enabled, a requested checkout that matches nothing is appended as
					// a copy marked IsMissing and selected, so the stored choice stays visible
					// instead of being lost.
					if (createStubsForMissingItems && newCheckout != null)
					{
						selected = IDFCheckoutDatabase.TryLocateBestMatch(checkouts, newCheckout, true);
						if (selected == null)
							checkouts = checkouts.AppendSlow(selected = new IDFCheckoutDatabase.IDFCheckout(newCheckout) { IsMissing = true }).ToArray();
					}
					else
						selected = IDFCheckoutDatabase.TryLocateBestMatch(checkouts, newCheckout, true);
				}

				// Checkouts is assigned before SelectedCheckout so the list already holds the
				// selection when its notification is raised.
				Checkouts = checkouts;
				SelectedCheckout = selected;
			}

			public void LocateCheckout()
			{
				try
				{
					if (_Context.ToolchainDir == null)
						throw new Exception("Please select a toolchain first");

					// The user picks the checkout's README.md, and its folder is taken as the
					// checkout root.
					var sfd = new OpenFileDialog { Filter = "README file|README.md" };

					if (sfd.ShowDialog() == true)
					{
						var dir = System.IO.Path.GetDirectoryName(sfd.FileName);
						var results = RunGitAndGetOutput(_Context, dir, "branch");
						// The version is the first branch line without "(", which skips lines such
						// as a detached HEAD; e.g. "* release/v5.1" is trimmed to "release/v5.1".
						// If every line has "(", version is null.
						string version = results.FirstOrDefault(l => !l.Contains("("))?.Trim(' ', '*');
						IDFCheckoutDatabase.SDKType type = IDFCheckoutDatabase.DetectSDKType(dir);
						// With a filter other than Any, a checkout of another SDK type is rejected
						// through the exception handler below and nothing is saved.
						if (_TypeFilter != IDFCheckoutDatabase.SDKType.Any && type != _TypeFilter)
							throw new Exception("Unexpected SDK type. Expected " + IDFCheckoutDatabase.FormatSDKType(_TypeFilter) + ", got " + IDFCheckoutDatabase.FormatSDKType(type));

						AddNewCheckout(new IDFCheckoutDatabase.IDFCheckout { Subdirectory = IDFCheckoutSelector.Win32PathToRelativeCygwinPath(_Context.ToolchainDir, dir, _Context.IsCygwin), Version = version, Type = type });
					}
				}
				catch (Exception ex)
				{
					MessageDialogs.HandleException(ex);
				}
			}

			void AddNewCheckout(IDFCheckoutDatabase.IDFCheckout newCheckout)
			{
				// Loads the existing database or starts an empty one, appends, saves, and reloads
				// with the new checkout as the preferred selection.
				var dbPath = System.IO.Path.Combine(_Context.ToolchainDir, "IDFCheckouts.xml");
				IDFCheckoutDatabase db;
				if (System.IO.File.Exists(dbPath))
					db = BSPEngine.XmlTools.LoadObject<IDFCheckoutDatabase>(dbPath);
				else
					db = new IDFCheckoutDatabase();
				db.Checkouts.Add(newCheckout);
				BSPEngine.XmlTools.SaveObject(db, dbPath);
				UpdateCheckouts(newCheckout);
			}


			public void DeleteCheckoutInteractively(IDFCheckoutDatabase.IDFCheckout checkout)
			{
				try
				{
					if (_Context.ToolchainDir == null)
						throw new Exception("Please select a toolchain first");

					if (checkout?.Subdirectory == null)
						return;

					var windowsPath = IDFCheckoutSelector.RelativeCygwinPathToWin32Path(_Context.ToolchainDir, checkout.Subdirectory);
					var mb = new VisualGDB.GUI.WPF.AdvancedMessageBox("Remove ESP-IDF checkout in " + windowsPath + "?", "VisualKernel", VisualGDB.GUI.WPF.AdvancedMessageBox.MessageBoxImageType.Question, "Physically delete the checkout directory and all its contents", System.Windows.Forms.DialogResult.Yes, System.Windows.Forms.DialogResult.No);
					mb.ShowDialog();
					// Only Yes continues; the checkbox additionally deletes the directory on disk
					// under a progress dialog before the database entry is touched.
					if (mb.PressedButtonResult is System.Windows.Forms.DialogResult dr && dr == System.Windows.Forms.DialogResult.Yes)
					{
						if (mb.CheckBoxIsChecked)
							HostHelpers.RunWithProgress(() => PackageDownloader.DeleteDirectory(windowsPath), "Removing checkout", "Removing " + windowsPath, true, null);

						var dbPath = System.IO.Path.Combine(_Context.ToolchainDir, "IDFCheckouts.xml");
						IDFCheckoutDatabase db;
						if (System.IO.File.Exists(dbPath))
							db = BSPEngine.XmlTools.LoadObject<IDFCheckoutDatabase>(dbPath);
						else
							db = new IDFCheckoutDatabase();
						// Remove is called on a freshly loaded list with the checkout object held
						// by the control; the list is then saved and reloaded with no preferred
						// selection.
						db.Checkouts.Remove(checkout);
						BSPEngine.XmlTools.SaveObject(db, dbPath);
						UpdateCheckouts();
					}
				}
				catch (Exception ex)
				{
					MessageDialogs.HandleException(ex);
				}
			}

			internal void AddCheckout()
			{
				var wnd = new ESPIDFDownloadWindow(_Context, _TypeFilter, null);
				// Only a dialog accepted with an installed checkout is recorded; cancelling leaves
				// the database unchanged.
				if (HostHelpers.ShowWindowDialog(wnd) == true && wnd.Controller.InstalledCheckout != null)
					AddNewCheckout(wnd.Controller.InstalledCheckout);
			}
		}
	}
}
