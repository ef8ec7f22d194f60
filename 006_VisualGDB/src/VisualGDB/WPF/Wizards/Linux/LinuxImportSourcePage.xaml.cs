/*
 * Lets the user say whether the sources live in a local Windows folder or on the remote machine,
 * and how Solution Explorer should import them. SetCommonSettings must be called first: it
 * registers a remote file system accessor for the page's browsers, sets the description text,
 * hides the import mode option for the advanced project system and seeds the local path. Changes
 * to the source choice or paths raise validation events, and ExportSourceSettings copies the
 * result into the shared settings objects.
 */
using System.Windows;
using System.Windows.Controls;
using VelmeNex.WPF.FilesAndLists;
using VisualGDB.Wizard.Linux;
using ZalmeZa.Commands;
using System.IO;
using LinuxSourceImportMode = VisualGDB.Wizard.Linux.SourceImportMode;

namespace VisualGDB.WPF.Wizards.Linux
{
	/// <summary>
	/// Interaction logic for LinuxImportSourcePage.xaml
	/// </summary>
	public partial class LinuxImportSourcePage : UserControl
	{


		public LinuxImportSourcePage()
		{

			InitializeComponent();
			DataContext = Controller = new ControllerImpl(this);
		}

		internal ControllerImpl Controller;

		internal class ControllerImpl : WPFWizardPageController
		{
			string _LinuxSourcesText;
			const string PageName = "Source code location";
			LinuxSourceImportMode _SolutionExplorerMode;
			bool _UseLocalSources;
			string _LocalPath;
			string _RemotePath;
			private Visibility _SolutionExplorerOptionVisibility;
			private readonly LinuxImportSourcePage _Control;

			public ControllerImpl(LinuxImportSourcePage control) : base(control, PageName)
			{
				_Control = control;
				// Every resize re-raises MaxTextWidth so bound text follows the control's current
				// width.
				control.SizeChanged += Control_SizeChanged;
			}

			private void Control_SizeChanged(object sender, SizeChangedEventArgs e)
			{
				OnPropertyChanged(nameof(MaxTextWidth));
			}

			public double MaxTextWidth 
			{
				get
				{
					return  _Control.ActualWidth;
				}
			}

			public string LinuxSourcesText
			{
				get { return _LinuxSourcesText; }
				set { _LinuxSourcesText = value; OnPropertyChanged(nameof(LinuxSourcesText)); }
			}

			public LinuxSourceImportMode SolutionExplorerMode
			{
				get { return _SolutionExplorerMode; }
				// ImportWarning is computed from this mode, so its change event is raised too.
				set { _SolutionExplorerMode = value; OnPropertyChanged(nameof(SolutionExplorerMode)); OnPropertyChanged(nameof(ImportWarning)); }
			}

			public bool UseLocalSources
			{
				get { return _UseLocalSources; }

				set
				{
					// Setting the same value returns early, so no events fire. Otherwise both
					// bound flags are refreshed because UseRemoteSources is the inverse, and
					// validity and page visibility are raised because the choice changes what is
					// checked and which pages apply.
					if (_UseLocalSources == value)
						return;
					_UseLocalSources = value;
					OnPropertyChanged(nameof(UseLocalSources));
					OnPropertyChanged(nameof(UseRemoteSources));
					RaiseInputsValidChangedEvent();
					RaiseUpdatePageVisibilityEvent();
				}
			}

			public bool UseRemoteSources
			{
				get
				{
					return !_UseLocalSources;
				}
				set
				{
					// Goes through UseLocalSources so the same events fire whichever radio button
					// is used.
					UseLocalSources = !value;
				}
			}

			public string LocalPath
			{
				get { return _LocalPath; }
				set { _LocalPath = value; OnPropertyChanged(nameof(LocalPath)); RaiseInputsValidChangedEvent(); }
			}
			public string RemotePath
			{
				get { return _RemotePath; }
				set { _RemotePath = value; OnPropertyChanged(nameof(RemotePath)); RaiseInputsValidChangedEvent(); }
			}

			public Visibility SolutionExplorerOptionVisibility
			{
				get { return _SolutionExplorerOptionVisibility; }
				set { _SolutionExplorerOptionVisibility = value; OnPropertyChanged(nameof(SolutionExplorerOptionVisibility)); }
			}

			public string ImportWarning
			{ 
				get
				{
					// Any mode not listed yields an empty warning.
					switch(_SolutionExplorerMode)
					{
						case LinuxSourceImportMode.ImportWithSubdirs:
							return "All sources under the source directory will be imported to Solution Explorer, preserving the directory structure, even if they are not used by build. Adding new items to Solution Explorer will not automatically edit your Makefile.";
						case LinuxSourceImportMode.ImportPlain:
							return "All sources under the source directory will be imported to the root folder in Solution Explorer, even if they are not used by build. Adding new items to Solution Explorer will not automatically edit your Makefile.";
						case LinuxSourceImportMode.DoNotImport:
							return "No sources will be automatically imported to Solution Explorer. This will not affect building or debugging. Use Add->Existing Item to import the relevant sources manually.";
						default:
							return "";
					}
				}
			}

			public void SetCommonSettings(RemoteHostSettings host, string projectDir, bool isAdvancedProjectSystem)
			{
				// Stored under the default accessor key, so the page's file browsers list the
				// remote host's file system.
				_Control.Resources[ModelTransformerKeys.DefaultFSAccessor] = new RemoteFSAccessor(host);
				var hostString = RemoteHostSettings.GetUserFriendlyComputerName(host);
				// For the Linux subsystem the sources sit under its root filesystem; for other
				// transports the text names the host.
				if (host != null && host.Transport == TransportType.LinuxSubsystem)
					LinuxSourcesText = "The sources are located under the Linux root filesystem";
				else
					LinuxSourcesText = "The sources are already on " + hostString;
				SolutionExplorerOptionVisibility = isAdvancedProjectSystem ? Visibility.Collapsed : Visibility.Visible;
				LocalPath = projectDir;
			}

			public void ExportSourceSettings(LinuxImportedSourceIntermediateSettings settings, ref LinuxImportedProjectSettings importSettings)
			{
				// The path stored follows the chosen location; the other path is ignored.
				settings.MainSourceDirectoryIsRemote = UseRemoteSources;
				if (UseRemoteSources)
					settings.MainSourceDirectory = RemotePath;
				else
					settings.MainSourceDirectory = LocalPath;
				importSettings.SourceMode = SolutionExplorerMode;
			}

			/// <summary>
			/// A local folder must exist on this machine; a remote path is only checked for being
			/// non-empty, since it is not looked up on the host here.
			/// </summary>
			public override string CheckInputsAndReturnErrorIfAny()
			{
				if(UseLocalSources)
				{
					if (string.IsNullOrEmpty(LocalPath))
						return "Please specify a valid Windows source directory";
					if (!Directory.Exists(LocalPath))
						return "Invalid or nonexistent source directory: " + LocalPath;
				}
				else
				{
					if (string.IsNullOrEmpty(RemotePath))
						return "Please specify a valid Linux source directory";					
				}
				
				return null;
			}
		}
	}
}
