/*
 * A WPF control that lists Arduino platforms and their boards in a tree and lets the user pick an
 * installed board or install a missing platform package. The pick is reported through the
 * SelectedBoardFQN and SelectedBoardWrapper properties. Setting Settings makes the nested
 * ControllerImpl rebuild the list on a worker thread from installed platforms plus the newest
 * version of each package-index entry not yet installed, and Filter narrows it by platform or
 * board name. After a load, BoardListLoaded queues the board to reselect, and a 100 ms dispatcher
 * timer, enabled only while the tree is visible, retries the selection while the platform's tree
 * item is not yet generated. Selecting an uninstalled entry creates an install controller that
 * works on its own thread, exposes bindable progress and reloads the list when done.
 */
using System;
using System.Threading;
using System.Linq;
using System.Windows.Input;

using MeldeTia.Tools;

using VelmeNex.WPF.Basics;
using VisualGDB.Backend.Arduino;
using VisualGDB.ExternalProjectSubsystems.Embedded.Arduino;

using Arduino = VisualGDB.Backend.Arduino;


namespace VisualGDB.Common_GUI.WPF
{
	/// <summary>
	/// Interaction logic for ArduinoBoardSelector.xaml
	/// </summary>
	internal partial class ArduinoBoardSelector : System.Windows.Controls.UserControl
	{
		/// <summary>
		/// Settings, Filter and SelectedBoardFQN are acted on in OnPropertyChanged;
		/// SelectedBoardWrapper is only written by this control.
		/// </summary>
		public static readonly System.Windows.DependencyProperty SettingsProperty = System.Windows.DependencyProperty.Register("Settings", typeof(ArduinoSettings), typeof(ArduinoBoardSelector));
		public static readonly System.Windows.DependencyProperty SelectedBoardFQNProperty = System.Windows.DependencyProperty.Register("SelectedBoardFQN", typeof(string), typeof(ArduinoBoardSelector));
		public static readonly System.Windows.DependencyProperty SelectedBoardWrapperProperty = System.Windows.DependencyProperty.Register("SelectedBoardWrapper", typeof(ArduinoBoardWrapper), typeof(ArduinoBoardSelector));
		public static readonly System.Windows.DependencyProperty FilterProperty = System.Windows.DependencyProperty.Register("Filter", typeof(string), typeof(ArduinoBoardSelector));

		readonly System.Windows.Threading.DispatcherTimer _SelectionTimer;
		/// <summary>
		/// FQN of a board still waiting to be selected; null means nothing is pending. It is set
		/// after a load finishes or when the platform's tree item is not generated yet, and the
		/// timer tick consumes it.
		/// </summary>
		string _PendingFQNToSelect;

		/// <summary>
		/// Bindable model behind the tree: owns the platform list, the filter state, the load and
		/// error flags and the current install controller.
		/// </summary>
		public ControllerImpl Controller { get; }

		public ArduinoBoardSelector()
		{
			Controller = new ControllerImpl();
			Controller.BoardListLoaded += Controller_BoardListLoaded;
			InitializeComponent();

			//There is no guarantee that the tree view renders all items after it is expanded and has its IsArrangeValid flag reset.
			//We provide this control with the intended program architecture FQN to select and do selection via a timer. This might not be the best way of doign this, but it works.
			_SelectionTimer = new System.Windows.Threading.DispatcherTimer() { Interval = TimeSpan.FromMilliseconds(100) };
			_SelectionTimer.Tick += _SelectionTimer_Tick;
		}

		private void _SelectionTimer_Tick(object sender, EventArgs e)
		{
			// Takes the pending FQN and clears it in one step, so each queued value is tried once
			// per tick; SelectBoardByFQN queues it again if the platform's item is still missing.
			string pendingFQNToSelect = System.Threading.Interlocked.Exchange(ref _PendingFQNToSelect, null);
			if (pendingFQNToSelect != null)
			{
				SelectBoardByFQN(pendingFQNToSelect);
			}
		}

		private void Controller_BoardListLoaded(object sender, ControllerImpl.BoardListLoadedEventArgs e)
		{
			// The event comes from the load worker thread, so the pending FQN is written on the
			// dispatcher. The FQN given to ApplySettings wins; OnPackagesInstalled and
			// UpdateSettings pass null, so the current SelectedBoardFQN is reselected instead.
			Dispatcher.BeginInvoke(new Action(() =>
			{
				_PendingFQNToSelect = e.PreviousSelectedBoardFQN ?? SelectedBoardFQN;
			}));
		}

		public VisualGDB.ExternalProjectSubsystems.Embedded.Arduino.ArduinoSettings Settings
		{
			get => (VisualGDB.ExternalProjectSubsystems.Embedded.Arduino.ArduinoSettings)GetValue(SettingsProperty);
			set => SetValue(SettingsProperty, value);
		}

		public string SelectedBoardFQN
		{
			get => (string)GetValue(SelectedBoardFQNProperty);
			set => SetValue(SelectedBoardFQNProperty, value);
		}
		public ArduinoBoardWrapper SelectedBoardWrapper
		{
			get => (ArduinoBoardWrapper)GetValue(SelectedBoardWrapperProperty);
			set => SetValue(SelectedBoardWrapperProperty, value);
		}

		public string Filter
		{
			get => (string)GetValue(FilterProperty);
			set => SetValue(FilterProperty, value);
		}

		protected override void OnPropertyChanged(System.Windows.DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);

			// A new Settings object restarts the background load and hands over the current FQN so
			// it can be reselected once the list is rebuilt.
			if (e.Property == SettingsProperty)
				Controller.ApplySettings(e.NewValue as ArduinoSettings, SelectedBoardFQN);
			else if (e.Property == FilterProperty)
				Controller.ApplyFilter(e.NewValue as string);
			else if (e.Property == SelectedBoardFQNProperty)
				SelectBoardByFQN(e.NewValue as string);

		}

		/// <summary>
		/// The tree is two levels deep, so selection takes two container lookups: the platform's
		/// item among the root containers, then the board's item among that platform's children. A
		/// board hidden by the filter or known only from a package index is not found, and nothing
		/// happens.
		/// </summary>
		void SelectBoardByFQN(string fqn)
		{
			var board = Controller.TryFindBoardByFQN(fqn);
			if (board != null)
			{
				var tvi = treeView.ItemContainerGenerator.ContainerFromItem(board.Platform) as System.Windows.Controls.TreeViewItem;
				if (tvi != null)
				{
					// Unlike the platform lookup, a missing board container is not queued for
					// another try.
					tvi = tvi.ItemContainerGenerator.ContainerFromItem(board) as System.Windows.Controls.TreeViewItem;
					if (tvi != null)
					{
						tvi.IsSelected = true;
						tvi.BringIntoView();
					}
				}
				else
				{
					// The platform's item has not been generated yet, so the FQN waits for the
					// next timer tick.
					_PendingFQNToSelect = fqn;
					Controller.VirtualizeTreeView = false;	//Work around tree view not updating correctly in virtualization mode. Just render everything on demand.
				}
			}
		}

		#region Boiler Plate

		private void treeView_SelectedItemChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<object> e)
		{
			// Boards of platforms known only from a package index carry an InstallableItem and no
			// InstalledBoard, so selecting one sets up an install controller and clears the
			// selected board; an installed board yields its ArduinoBoardWrapper and FQN.
			var selected = (e.NewValue as ControllerImpl.BoardWrapper);
			PackageIndex.InstallablePackage selectedPackage = null;
			ArduinoBoardWrapper installedBoard = null;
			if (selected != null)
			{
				selectedPackage = selected.InstallableItem;
				if (selected.InstallableItem == null)
					installedBoard = selected.InstalledBoard;
			}

			// While an install runs, its controller is kept so the progress stays bound. Otherwise
			// a special installer takes precedence over the regular download, and selecting an
			// installed board or nothing clears the controller.
			if (Controller.PackageDownloadController?.InstallationInProgress != true)
			{
				var sspi = selectedPackage?.SpecialInstaller;
				if (sspi != null)
					Controller.PackageDownloadController = new ControllerImpl.SpecialPackageInstallController(Controller, sspi, selectedPackage);
				else if (selectedPackage == null)
					Controller.PackageDownloadController = null;
				else
					Controller.PackageDownloadController = new ControllerImpl.PackageInstallController(Controller, selectedPackage);
			}
			// Written with SetValueOptions.Current so a binding on these properties is not
			// replaced by a local value.
			BindingTarget.SetValueOrBind(this, SelectedBoardFQNProperty, installedBoard?.FQN, SetValueOptions.Current);
			BindingTarget.SetValueOrBind(this, SelectedBoardWrapperProperty, installedBoard, SetValueOptions.Current);
		}


		private void InstallPackage_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			try
			{
				// Null when the selection has nothing to install, so the click then does nothing.
				Controller.PackageDownloadController?.Start();
			}
			catch (Exception ex)
			{
				MessageDialogs.HandleException(ex);
			}
		}

		private void CancelInstall_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			try
			{
				Controller.PackageDownloadController?.Cancel();
			}
			catch (Exception ex)
			{
				MessageDialogs.HandleException(ex);
			}
		}

		public event MouseButtonEventHandler BoardDoubleClicked;

		private void treeView_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			// When the selected entry needs installing, a double-click starts the install instead
			// of raising BoardDoubleClicked.
			if(Controller.PackageDownloadController != null)
			{
				InstallPackage_Click(sender, e);
				return;
			}

			BoardDoubleClicked?.Invoke(this, e);
		}

		private void treeView_IsVisibleChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
		{
			// The selection timer runs only while the tree is visible, so pending selections wait
			// until it is shown.
			if (e.NewValue is bool flag)
				_SelectionTimer.IsEnabled = flag;
		}

		#endregion
		#region Workaround for Missing ESP2 Package

		private void UpdatePrereleasePackage_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			try
			{
				// Exceptions from locating or removing the pre-release platform are shown through
				// MessageDialogs.
				Controller.UpdatePrereleaseESP32Platform();
			}
			catch (Exception ex)
			{
				MessageDialogs.HandleException(ex);
			}
		}

		#endregion

		/// <summary>
		/// Loads the platform list on a worker thread, applies the name filter and holds the
		/// install controller the UI binds to. Its property setters raise PropertyChanged for
		/// binding.
		/// </summary>
		public class ControllerImpl : VelmeNex.WPF.Basics.NotifyPropertyChangedImpl
		{
			System.Threading.Thread _UpdateThread;
			ArduinoSettings _Settings;
			/// <summary>
			/// Reapplied after each reload, so a new list keeps the user's filter.
			/// </summary>
			string _LastKnownFilter;
			bool _ShowPrerelaseWarning;
			bool _LoadInProgress;
			string _ErrorMessage;
			/// <summary>
			/// _Platforms is the full sorted list from the last successful load; _FilteredPlatforms
			/// is the subset the tree shows.
			/// </summary>
			PlatformWrapper[] _Platforms;
			PlatformWrapper[] _FilteredPlatforms;
			ArduinoSettings.PackageIndexSourceWrapper[] _AdditionalSources;

			/// <summary>
			/// Starts virtualized; SelectBoardByFQN turns this off when a platform's item is
			/// missing, and a non-empty filter turns it back on.
			/// </summary>
			bool _VirtualizeTreeView = true;

			PackageInstallControllerBase _SelectedInstallableItem;

			/// <summary>
			/// Runs on the GUI thread after an install succeeds. It drops the install controller
			/// and reloads with no explicit FQN, so the current selection is restored.
			/// </summary>
			public void OnPackagesInstalled()
			{
				PackageDownloadController = null;
				ApplySettings(_Settings, null);
			}

			public void ApplySettings(ArduinoSettings arduinoSettings, string selectedBoardFQN)
			{
				// A load already running is aborted and then joined, so after this block the
				// previous update thread has ended; exceptions from Abort itself are ignored.
				if (_UpdateThread?.IsAlive == true)
				{
					try
					{
						_UpdateThread.Abort();
					}
					catch
					{
					}
					_UpdateThread.Join();
				}
				_Settings = arduinoSettings;
				// Each source wrapper gets UpdateSettings as a callback, which saves the edited
				// sources and restarts the load.
				AdditionalSources = _Settings.CreatePackageSourceWrappers(UpdateSettings);
				LoadInProgress = true;
				ErrorMessage = null;
				// The FQN is captured per thread and handed back through BoardListLoaded when this
				// load completes.
				_UpdateThread = new System.Threading.Thread(() => UpdateThreadBody(selectedBoardFQN));
				_UpdateThread.Start();
			}

			void UpdateSettings()
			{
				_Settings.UpdatePackageSources(AdditionalSources);
				ArduinoSettingsProvider.Save(_Settings);
				ApplySettings(_Settings, null);
			}

			public event EventHandler<BoardListLoadedEventArgs> BoardListLoaded;

			void UpdateThreadBody(string selectedBoardFQN)
			{
				try
				{
					// A null settings object is turned into ErrorMessage by the catch below rather
					// than escaping the thread.
					var settings = _Settings ?? throw new Exception("Invalid Arduino settings");
					var manager = new PackageIndex(ArduinoSettingsProvider.GetGlobalSettings(), null);
					manager.LoadCachedIndexes();

					var resolver = new BuildVariableResolver();
					manager.UpdateIndexes(resolver.ExpandAll(settings.EffectivePackageIndexURLs), true);

					var archive = new ArduinoBoardIndex(resolver, settings);

					// Installed platforms come first; the dictionary keyed by ID decides which
					// package-index entries are already installed.
					var platforms = archive.Platforms.Select(kv => new PlatformWrapper(kv.Value)).ToList();

					var installed = platforms.ToOverridingDictionary(p => p.ID);

					var versionComparer = new VersionComparer(true);
					foreach (var idGroup in manager.Packages.OfType<PackageIndex.InstallablePackage>().GroupBy(p => p.Id))
					{
						// Only the last version after ordering by VersionComparer is kept per ID.
						// For example, with 1.0.4 and 2.0.1 of one ID, the ascending order puts
						// 2.0.1 last. It is added only when no installed platform has that ID.
						var package = idGroup.OrderBy(p => p.Version, versionComparer).Last();
						if (!installed.ContainsKey(package.Id))
							platforms.Add(new PlatformWrapper(package));
					}

					// Names are compared after ToUpper, so the order ignores letter case.
					platforms.Sort((a, b) => a.Name.ToUpper().CompareTo(b.Name.ToUpper()));
					_Platforms = platforms.ToArray();
					if (_Platforms.Length == 0)
						ErrorMessage = "Could not find any Arduino platforms. Please double-check the location of Arduino tools.";
					else
						ErrorMessage = null;
					// The warning appears when an espressif:esp32 platform is installed under the
					// user hardware directory.
					ShowPrerelaseWarning = TryLocateLegacyESP32Platform() != null;
					ApplyFilter(_LastKnownFilter);
					// Raised after FilteredPlatforms is set, so the board to reselect can already
					// be found by TryFindBoardByFQN.
					BoardListLoaded?.Invoke(this, new BoardListLoadedEventArgs { PreviousSelectedBoardFQN = selectedBoardFQN });
				}
				catch (Exception ex)
				{
					ErrorMessage = ex.Message;
				}
				finally
				{
					// Runs on success and failure alike, so either the list or the error replaces
					// the loading state after every load.
					LoadInProgress = false;
				}
			}

			/// <summary>
			/// Uses the first hardware directory that does not contain $(ARDUINO_ROOT), expands
			/// build variables in it and turns forward slashes into backslashes. It then looks for
			/// an espressif:esp32 platform installed below that directory. Any failure, including
			/// no such directory, yields null.
			/// </summary>
			private ArduinoBoardIndex.ArduinoPlatform2 TryLocateLegacyESP32Platform()
			{
				try
				{
					string esp2Root = _Settings.HardwareDirectories.FirstOrDefault(d => !d.Contains(@"$(ARDUINO_ROOT)")) ?? throw new Exception("Failed to find an Arduino hardware directory outside Arudino root. Please add one via global Arduino settings.");
					esp2Root = new BuildVariableResolver().Transform(esp2Root).Replace("/", "\\");

					foreach(var p in _Platforms)
						if(p.ID == "espressif:esp32" && p.InstalledPlatform?.PlatformDirectory?.StartsWith(esp2Root, StringComparison.InvariantCultureIgnoreCase) == true)
							return p.InstalledPlatform;
				}
				catch
				{
				}
				return null;
			}

			public void ApplyFilter(string filter)
			{
				_LastKnownFilter = filter;
				if (!string.IsNullOrEmpty(filter))
					VirtualizeTreeView = true;		//Preemptively switch to tree view virtualization in non-default scenarios for speed.

				// Each platform's ApplyFilter also updates its FilteredBoards. Before the first
				// load _Platforms is null, and FilteredPlatforms then stays null.
				FilteredPlatforms = _Platforms?.Where(p => p.ApplyFilter(filter)).ToArray();
			}

			public BoardWrapper TryFindBoardByFQN(string fqn)
			{
				// Only boards visible under the current filter are searched. A null fqn never
				// matches, and package-index boards have a null QualifiedID, so they never match
				// either.
				foreach(var p in FilteredPlatforms.EnsureNotNull())
				{
					foreach(var b in p.FilteredBoards)
					{
						if (fqn != null && fqn == b.QualifiedID)
							return b;
					}
				}
				return null;
			}

			public bool ShowPrerelaseWarning
			{
				get => _ShowPrerelaseWarning;
				set
				{
					_ShowPrerelaseWarning = value;
					OnPropertyChanged();
				}
			}

			public bool VirtualizeTreeView
			{
				get => _VirtualizeTreeView;
				set
				{
					// Notifies only on an actual change, so repeated assignments from
					// SelectBoardByFQN raise no further notifications.
					if (_VirtualizeTreeView != value)
					{
						_VirtualizeTreeView = value;
						OnPropertyChanged();
					}
				}
			}
			/// <summary>
			/// True only when no load is running and there is no error; the LoadInProgress and
			/// ErrorMessage setters raise its change.
			/// </summary>
			public bool ShowMainPart => !LoadInProgress && string.IsNullOrEmpty(ErrorMessage);
			public bool LoadInProgress
			{
				get => _LoadInProgress;
				set
				{
					_LoadInProgress = value;
					OnPropertyChanged();
					OnPropertyChanged("ShowMainPart");
				}
			}
			public string ErrorMessage
			{
				get => _ErrorMessage;
				set
				{
					_ErrorMessage = value;
					OnPropertyChanged();
					OnPropertyChanged(nameof(ShowMainPart));
				}
			}
			public PlatformWrapper[] FilteredPlatforms
			{
				get => _FilteredPlatforms;
				set
				{
					_FilteredPlatforms = value;
					OnPropertyChanged();
				}
			}
			public ArduinoSettings.PackageIndexSourceWrapper[] AdditionalSources
			{
				get => _AdditionalSources;
				set
				{
					_AdditionalSources = value;
					OnPropertyChanged();
				}
			}
			public PackageInstallControllerBase PackageDownloadController
			{
				get => _SelectedInstallableItem;
				set
				{
					_SelectedInstallableItem = value;
					OnPropertyChanged();
				}
			}

			#region Workaround for Missing ESP32 Package

			public void UpdatePrereleaseESP32Platform()
			{
				// Throws when no legacy platform is installed; the caller shows the exception.
				var esp2Platform = TryLocateLegacyESP32Platform() ?? throw new Exception("Failed to locate the pre-release package");


				PackageIndex.InstallablePackage finalPackage = null;
				bool foundFinalPlatform = false;

				foreach (var p in _Platforms)
				{
					// Any esp32:esp32 platform other than the legacy one counts as found. If it is
					// known only from a package index, its InstallableItem is kept to install
					// afterwards.
					if (p.ID == "esp32:esp32" && p.InstalledPlatform != esp2Platform)
					{
						foundFinalPlatform = true;
						if (p.InstallableItem != null)
							finalPackage = p.InstallableItem;
					}
				}

				if(!foundFinalPlatform)
					throw new Exception("Could not find the final ESP32 package. Please double-check your Arduino platform URLs.");


				HostHelpers.RunWithProgress(() =>
				{
					// The legacy platform's files are deleted under RunWithProgress before the
					// warning is hidden.
					FileHelper.DeleteFiles(esp2Platform.PlatformDirectory, PackageDownloader.FileMask, false);
				}, "Removing Pre-release ESP32 Package", "Removing directory " + esp2Platform.PlatformDirectory + ".", true, null);

				ShowPrerelaseWarning = false;
				// When the final package is already installed, nothing more is started.
				if (finalPackage != null)
				{
					PackageDownloadController = new PackageInstallController(this, finalPackage);
					PackageDownloadController.Start();
				}
			}

			#endregion


			/// <summary>
			/// A tree leaf. Installed boards get an ArduinoBoardWrapper and an FQN; boards from a
			/// package index get only a name.
			/// </summary>
			public class BoardWrapper
			{
				public readonly PlatformWrapper Platform;

				public BoardWrapper(PlatformWrapper platformWrapper, ArduinoBoardIndex.ArduinoBoard2 b)
				{
					this.Platform = platformWrapper;
					Name = b.Name;
					InstalledBoard = new ArduinoBoardWrapper(platformWrapper, b);
					QualifiedID = InstalledBoard.FQN;
				}

				public BoardWrapper(PlatformWrapper platformWrapper, Arduino.ArduinoPackageTypes.ArduinoBoard b)
				{
					this.Platform = platformWrapper;
					Name = b.name;
				}

				public readonly ArduinoBoardWrapper InstalledBoard;

				/// <summary>
				/// Both come from the owning platform, so all boards of a platform share its
				/// install state.
				/// </summary>
				public bool IsInstalled => Platform.IsInstalled;
				public PackageIndex.InstallablePackage InstallableItem => Platform.InstallableItem;

				public string QualifiedID { get; }

				public string Name { get; }

				public override string ToString()
				{
					return Name;
				}
			}

			/// <summary>
			/// Progress state for one install, bound by the UI and updated from the install worker
			/// thread. Derived classes supply Start, Cancel, the name, the size text and the stage
			/// counter.
			/// </summary>
			public abstract class PackageInstallControllerBase: NotifyPropertyChangedImpl
			{
				protected readonly ControllerImpl _Controller;
				bool _InstallationInProgress;
				string _ProgressText;
				bool _IsIndeterminate;
				double _ProgressValue;

				public abstract string PackageName { get; }
				public abstract string SizeSuffix { get; }

				public abstract void Start();
				public abstract void Cancel();
				public abstract int CurrentStage { get; set; }
				public PackageInstallControllerBase(ControllerImpl controller)
				{
					_Controller = controller;
				}

				public bool InstallationInProgress
				{
					get => _InstallationInProgress;
					set
					{
						_InstallationInProgress = value;
						OnPropertyChanged();
						OnPropertyChanged(nameof(IsReady));
					}
				}
				public string ProgressText
				{
					get => _ProgressText;
					set
					{
						_ProgressText = value;
						OnPropertyChanged();
					}
				}
				public bool IsIndeterminate
				{
					get => _IsIndeterminate;
					set
					{
						_IsIndeterminate = value;
						OnPropertyChanged();
					}
				}
				public double ProgressValue
				{
					get => _ProgressValue;
					set
					{
						_ProgressValue = value;
						OnPropertyChanged();
					}
				}
				public bool IsReady => !_InstallationInProgress;
				public bool IsAborted { get; protected set; }
				public bool ThrowIfCanceled { get; set; }

				public void ReportTaskProgress(string additionalInfo = null)
				{
				}

				public virtual void ReportTaskProgress(long progress, long maxProgress, string additionalInfo = null)
				{
					// Negative values mean unknown progress; otherwise ProgressValue is the
					// fraction, so 50 of 200 gives 0.25.
					if (progress < 0 || maxProgress < 0)
						IsIndeterminate = true;
					else
					{
						IsIndeterminate = false;
						ProgressValue = (double)progress / maxProgress;
					}
				}

				public void SkipCurrentTask()
				{
				}

				/// <summary>
				/// Each completed task advances CurrentStage; in PackageInstallController that
				/// moves the progress text to the next download or install step.
				/// </summary>
				public void ReportTaskCompletion(bool successful) => CurrentStage++;
				public void FlagTaskAsSkipped(int stage)
				{
				}
				public void AppendLogLine(string text)
				{
				}
				public void QueueGUIAction(Action action) => HostHelpers.TryBeginInvoke(action, false);
				public _Result InvokeGUIAction<_Result>(ValueFactory<_Result> action) => HostHelpers.InvokeWithResult<_Result>(() => action());
			}

			public class PackageInstallController : PackageInstallControllerBase, IBuildTask, IGuiDispatcher
			{
				PackageIndex.InstallablePackage _Item;
				ArduinoPackageDownload[] _ActiveJobs;

				public PackageInstallController(ControllerImpl controller, PackageIndex.InstallablePackage installableItem) : base(controller)
				{
					_Item = installableItem;
				}

				public override string PackageName => _Item.Package.name;
				public override string SizeSuffix
				{
					get
					{
						// Returns null when the index's size field is not a number. Otherwise it
						// returns the formatted size in parentheses, followed by " + 3 tools" when
						// three tool dependencies are listed.
						if (long.TryParse(_Item.Package.size, out var bytes))
						{
							var s = " (" + SizeFormatter.FormatSize(bytes, true) + ")";
							if (_Item.Package.toolsDependencies?.Length > 0)
								s += string.Format(" + {0} tools", _Item.Package.toolsDependencies.Length);
							return s;
						}
						return null;
					}
				}

				public override void Start()
				{
					IsAborted = false;
					InstallationInProgress = true;
					// The jobs exist and the stage is reset before the worker starts, so the
					// CurrentStage setter can already name the first download. On success the
					// worker queues OnPackagesInstalled on the GUI to reload the list; failures go
					// to MessageDialogs.
					_ActiveJobs = _Item.CreateDownloadJobs();
					CurrentStage = 0;

					new System.Threading.Thread(() =>
					{
						try
						{
							ArduinoPackageInstaller.InstallPackagesCore(this, _ActiveJobs);
							HostHelpers.TryBeginInvoke(() => _Controller.OnPackagesInstalled(), false);
						}
						catch(Exception ex)
						{
							HostHelpers.TryBeginInvoke(() => MessageDialogs.HandleException(ex), false);
						}
						finally
						{
							// Cleared from the worker thread whether the install succeeded or
							// failed, which lets the selection handler replace this controller
							// again.
							InstallationInProgress = false;
						}

					}).Start();
				}

				public override void Cancel()
				{
					// Only sets the flag and raises Aborted; stopping is left to code that listens
					// to Aborted or reads IsAborted.
					IsAborted = true;
					Aborted?.Invoke();
				}

				int _CurrentStage;

				public event System.Threading.ThreadStart Aborted;

				public override int CurrentStage
				{
					get => _CurrentStage;
					set
					{
						_CurrentStage = value;
						OnPropertyChanged();
						var activeJobs = _ActiveJobs;
						// Each job spans two stages: an even stage downloads job value/2 and an
						// odd stage installs it. For example, stage 3 gives "Installing" plus the
						// name of job 1. Stages past the last job leave the text unchanged.
						if(activeJobs != null && value >= 0 && value / 2 < activeJobs.Length)
						{
							string suffix = (value % 2 == 0) ? "Downloading" : "Installing";
							ProgressText = suffix + " " + activeJobs[value / 2].PackageName + "...";
						}
					}
				}
			}

			/// <summary>
			/// Installs through an ISpecialPlatformInstaller instead of download jobs; no size text
			/// is offered and stages are only counted.
			/// </summary>
			public class SpecialPackageInstallController : PackageInstallControllerBase, IBuildTask, IGuiDispatcher
			{
				ISpecialPlatformInstaller _Installer;
				System.Threading.Thread _InstallThread;

				public SpecialPackageInstallController(ControllerImpl controller, ISpecialPlatformInstaller inst, PackageIndex.InstallablePackage installableItem) : base(controller)
				{
					_Installer = inst;
					PackageName = installableItem.Title;
				}

				public override string PackageName { get; }
				public override string SizeSuffix => null;
				public override int CurrentStage { get; set; }

				public override void ReportTaskProgress(long progress, long maxProgress, string additionalInfo = null)
				{
					base.ReportTaskProgress(progress, maxProgress, additionalInfo);
					// The installer's additional info replaces the progress text whenever it is
					// given.
					if (additionalInfo != null)
						ProgressText = additionalInfo;
				}

				public override void Cancel()
				{
					IsAborted = true;
					Aborted?.Invoke();
				}

				public event System.Threading.ThreadStart Aborted;

				public override void Start()
				{
					// An earlier install thread that is still running is aborted before a new one
					// starts.
					if (_InstallThread?.IsAlive == true)
						_InstallThread.Abort();

					_InstallThread = new System.Threading.Thread(InstallThreadBody);
					InstallationInProgress = true;
					_InstallThread.Start();
				}

				private void InstallThreadBody()
				{
					try
					{
						// Same directory rule as TryLocateLegacyESP32Platform, but without
						// converting slashes. A missing directory becomes an exception that is
						// shown to the user.
						var esp2Root = _Controller._Settings.HardwareDirectories.FirstOrDefault(d => !d.Contains(@"$(ARDUINO_ROOT)")) ?? throw new Exception("Failed to find an Arduino hardware directory outside Arudino root. Please add one via global Arduino settings.");
						esp2Root = new BuildVariableResolver().Transform(esp2Root);

						_Installer.InstallFromWorkerThread(esp2Root, this);
						HostHelpers.TryBeginInvoke(() => _Controller.OnPackagesInstalled(), false);
					}
					catch (Exception ex)
					{
						HostHelpers.TryBeginInvoke(() => MessageDialogs.HandleException(ex), false);
					}
					finally
					{
						InstallationInProgress = false;
						ProgressText = null;
					}
				}
			}

			/// <summary>
			/// A tree root: either an installed platform (InstalledPlatform set, InstallableItem
			/// null) or a package-index entry (InstallableItem set). ID is the key that drops index
			/// entries that are already installed.
			/// </summary>
			public class PlatformWrapper : NotifyPropertyChangedImpl
			{
				public string Name { get; }
				public string ID { get; }

				public PackageIndex.InstallablePackage InstallableItem;
				public ArduinoBoardIndex.ArduinoPlatform2 InstalledPlatform;
				public BoardWrapper[] Boards { get; }
				public BoardWrapper[] FilteredBoards
				{
					get => _FilteredBoards;
					set
					{
						_FilteredBoards = value;
						OnPropertyChanged();
					}
				}

				private BoardWrapper[] _FilteredBoards;


				public override string ToString()
				{
					return Name;
				}
				public PlatformWrapper(ArduinoBoardIndex.ArduinoPlatform2 platform)
				{
					Name = platform.Name;
					ID = platform.VendorPlatformKey;
					Boards = platform.Boards.EnsureNotNull().Select(b => new BoardWrapper(this, b)).ToArray();
					// Fills FilteredBoards at construction. The package constructor leaves it null
					// until ApplyFilter runs, which UpdateThreadBody does for every platform
					// before the list is shown.
					ApplyFilter(null);
					InstalledPlatform = platform;
				}
				public PlatformWrapper(PackageIndex.InstallablePackage pkg)
				{
					Name = pkg.Package.name;
					ID = pkg.Id;
					InstallableItem = pkg;

					Boards = pkg.Package.boards.EnsureNotNull().Select(b => new BoardWrapper(this, b)).ToArray();
				}

				public bool IsInstalled => InstallableItem == null;

				/// <summary>
				/// Padding with spaces matches ESP32 only as a whole word: "ESP32 Arduino" becomes
				/// " ESP32 Arduino " and matches, while "ESP32-S3" does not.
				/// </summary>
				public bool IsESP32 => $" {Name} ".ContainsInsensitive(" ESP32 ");

				/// <summary>
				/// A matching platform name keeps all of its boards; otherwise only boards whose
				/// names match stay. The result tells whether the platform stays in
				/// FilteredPlatforms, so a platform with no matching board is dropped.
				/// </summary>
				public bool ApplyFilter(string filter)
				{
					if (filter == null)
						filter = "";

					if (Name.ContainsInsensitive(filter))
					{
						FilteredBoards = Boards;
						return true;
					}

					FilteredBoards = Boards.Where(b => b.Name.ContainsInsensitive(filter)).ToArray();
					return FilteredBoards.Length > 0;
				}
			}

			public class BoardListLoadedEventArgs : EventArgs
			{
				/// <summary>
				/// FQN passed to the load that raised the event; null when the load was started
				/// without one.
				/// </summary>
				public string PreviousSelectedBoardFQN;
			}
		}
	}
}
