/*
 * Shows the toolchain's raw include directories as checkable rows and writes the user's choice
 * back into the advanced settings. ImportDirs must run first: it builds the rows for the given
 * host and clears the change flag, and any later edit to a row sets that flag. ExportSettings then
 * writes either null or a list rebuilt from the checked rows, and records each row's checked state
 * in the excluded-directory registry.
 */
using MeldeTia.Tools;
using VelmeNex.WPF.Basics;

namespace VisualGDB.WPF.Wizards.Common
{
	/// <summary>
	/// Interaction logic for AdvancedIntelliSensePage.xaml
	/// </summary>
	internal partial class AdvancedIntelliSensePage : System.Windows.Controls.UserControl
	{
		public AdvancedIntelliSensePage()
		{
			InitializeComponent();
			// The controller is also the data context, so the XAML bindings reach its properties
			// directly.
			this.DataContext = Controller = new ControllerImpl(this);
		}

		public ControllerImpl Controller { get; }

		public class ControllerImpl : WPFWizardPageController
		{
			AdvancedIntelliSensePage _Control;
			DirectoryContext[] _Directories;
			bool _ReloadAll;
			bool _Changed;
			/// <summary>
			/// Starts with a null host; ImportDirs replaces it with a registry for the real remote
			/// host.
			/// </summary>
			ExcludedDirsRegistry _ExcludedDirs = new ExcludedDirsRegistry(null);
			public ControllerImpl(AdvancedIntelliSensePage control)
				: base(control, "Include dirs (advanced)")
			{
				_Control = control;
			}

			public string ProductName => "VisualKernel"; 
			public DirectoryContext[] Directories { get { return _Directories; } set { _Directories = value; OnPropertyChanged(nameof(Directories)); } }
			public bool ReloadAll { get { return _ReloadAll; } set { _ReloadAll = value; OnPropertyChanged(nameof(ReloadAll)); } }

			public void ImportDirs(ZalmeZa.Commands.RemoteHostSettings remoteHost, CompilerProbe.ToolchainTestResult testResult)
			{
				_ExcludedDirs = new ExcludedDirsRegistry(remoteHost);
				var dirs = new System.Collections.Generic.List<DirectoryContext>();
				// A null anywhere along this chain gives an empty row list instead of an
				// exception.
				if (testResult != null && testResult.SpecsWithBuiltins != null && testResult.SpecsWithBuiltins.RawIncludeDirs != null)
					foreach (var dir in testResult.SpecsWithBuiltins.RawIncludeDirs)
					{
						// A row starts checked unless the registry already lists its directory as
						// excluded.
						var ctx = new DirectoryContext { Directory = dir, Map = !_ExcludedDirs.IsExcluded(dir) };
						// Any property change on a row marks the page as changed, including a
						// change to Directory and not only to Map.
						ctx.PropertyChanged += Ctx_PropertyChanged;
						dirs.Add(ctx);

					}
				Directories = dirs.ToArray();
				// Cleared after the rows are built; their initializers ran before the handler was
				// attached, so they never set the flag.
				_Changed = false;
			}

			private void Ctx_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
			{
				_Changed = true;
			}

			public void ExportSettings(ref VisualGDB.Wizard.Common.CommonAdvancedSettings settings)
			{
				// If no row was touched, null is written in place of a list.
				if(_Changed)
				{
					settings.ImportedIncludeDirectories = new System.Collections.Generic.List<string>();
					foreach(var dir in Directories.EnsureNotNull())
						if(dir.Map)
						{
							settings.ImportedIncludeDirectories.Add(dir.Directory);
							// Checked rows are removed from the exclusion registry and unchecked
							// rows are added, so a later ImportDirs for the same host starts with
							// the same choices.
							_ExcludedDirs.SetExcluded(dir.Directory, false);
						}
						else
							_ExcludedDirs.SetExcluded(dir.Directory, true);
				}
				else
					settings.ImportedIncludeDirectories = null;
				settings.RefetchIncludeDirs = ReloadAll;

			}
			public class DirectoryContext : NotifyPropertyChangedImpl
			{
				string _Directory;
				bool _Map;
				public string Directory { get { return _Directory; } set { _Directory = value; OnPropertyChanged(nameof(Directory)); } }
				public bool Map { get { return _Map; } set { _Map = value; OnPropertyChanged(nameof(Map)); } }
				public override string ToString() => Directory;
			}
		}

		private void ManageDirs(object sender, System.Windows.RoutedEventArgs e)
		{
			new DirectoryManagerDialog().ShowModal();
		}
	}
}
