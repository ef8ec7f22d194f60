/*
 * A user control edits one mount entry pairing a local directory with a remote one on a remote
 * host. Dependency properties (Entry, Mode, RemoteHost, WindowsProjectDirectory) push values into
 * a controller. Every controller property change flows back out as a freshly built Entry. The
 * reentrancy guard _Sync keeps these two directions from feeding each other. Inside the
 * controller, changing the mode or either path recomputes the other side of the mapping through
 * the host path mapper. A second guard lets ApplyEntry set several fields before a single
 * recomputation. Button handlers forward to controller actions and show any exception to the user.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using VelmeNex.WPF.Basics;
using ZalmeZa.Commands;
using VisualGDB.Common_GUI.WPF;
using VisualGDBProjectHelpers;

namespace VisualGDB.Common_GUI.WPF
{
	/// <summary>
	/// Interaction logic for MountedDirectoryEntryEditor.xaml
	/// </summary>
	public partial class MountedDirectoryEntryEditor : UserControl
	{
		public ControllerImpl Controller { get; }

		public MountedDirectoryEntryEditor()
		{
			Controller = new ControllerImpl();
			Controller.PropertyChanged += Controller_PropertyChanged;

			InitializeComponent();
		}

		void Controller_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// When _Sync is already held, values are being pushed into the controller, so writing
			// Entry back is skipped. Otherwise Entry would be re-applied to the controller in a
			// loop.
			using (var scope = _Sync.Enter())
			{
				if (!scope.Entered)
					return;

				// A new entry object is built on each controller change, carrying the RemoteHost
				// property as set, not the variable-expanded copy held by the controller.
				BindingTarget.SetValueOrBind(this, EntryProperty, Controller.GetEntry(RemoteHost), SetValueOptions.Current);
			}
		}

		/// <summary>
		/// When true, applying an Entry leaves the RemoteHost property as it is instead of taking
		/// the entry's host.
		/// </summary>
		public bool FixedRemoteHost { get; set; }
		ReentrancyGuard _Sync = new ReentrancyGuard();

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			// Mode is handled before the guard, so a mode value always reaches the controller,
			// even while an entry is being applied. That controller change then rebuilds Entry
			// unless _Sync is held.
			if (e.Property == ModeProperty)
			{
				var m = e.NewValue;
				if (m is MountMode mode)
				{
					Controller.Mode = mode;
					base.OnPropertyChanged(e);
					return;
				}
			}

			using (var scope = _Sync.Enter())
			{
				if (scope.Entered)
				{
					if (e.Property == EntryProperty)
					{
						// A null entry is treated as a default one.
						var value = e.NewValue as MountedDirectoryEntry ?? new MountedDirectoryEntry();
						// Mode is taken from the entry before ApplyEntry, so the Mode property
						// matches the applied entry.
						BindingTarget.SetValueOrBind(this, ModeProperty, value.Mode, SetValueOptions.Current);
						Controller.ApplyEntry(value);
						if (!FixedRemoteHost)
							BindingTarget.SetValueOrBind(this, RemoteHostProperty, value.RemoteHost, SetValueOptions.Current);
					}
					else if (e.Property == WindowsProjectDirectoryProperty)
					{
						Controller.WindowsProjectDirectory = e.NewValue as string;
					}
					else if (e.Property == RemoteHostProperty)
					{
						var rhs = e.NewValue as RemoteHostSettings;
						// Variables are expanded only when the settings use them. Only the
						// controller gets the expanded copy, so entries built later keep the
						// unexpanded host.
						if (rhs?.UsesVariables == true)
						{
							try
							{
								// A missing resource or context leaves the variables null, and rhs
								// stays as given.
								var context = TryFindResource("DravidorProjectContextProvider") as IProjectContextSource;
								var variables = ((ProjectContext4)context?.GetMostRecentProjectContext())?.CommandTransformer;

								rhs = variables?.ExpandVariables(rhs) ?? rhs;
							}
							catch (Exception ex)
							{
								// Expansion failures are logged, and the unexpanded settings are
								// passed on.
								Logger.Logger6.LogWarning(ex, "failed to expand remote host settings");
							}
						}

						Controller.SetRemoteHost(rhs);
					}
				}
			}

			base.OnPropertyChanged(e);
		}

		/// <summary>
		/// Both selectors default to visible.
		/// </summary>
		public static readonly DependencyProperty ShowRemoteHostSelectorProperty =
			DependencyProperty.Register("ShowRemoteHostSelector", typeof(bool), typeof(MountedDirectoryEntryEditor), new PropertyMetadata(true));


		public static readonly DependencyProperty ShowModeSelectorProperty =
			DependencyProperty.Register("ShowModeSelector", typeof(bool), typeof(MountedDirectoryEntryEditor), new PropertyMetadata(true));

		public bool ShowRemoteHostSelector
		{
			get { return (bool)GetValue(ShowRemoteHostSelectorProperty); }
			set { SetValue(ShowRemoteHostSelectorProperty, value); }
		}

		public bool ShowModeSelector
		{
			get { return (bool)GetValue(ShowModeSelectorProperty); }
			set { SetValue(ShowModeSelectorProperty, value); }
		}

		public static readonly DependencyProperty RemoteHostProperty =
			DependencyProperty.Register("RemoteHost", typeof(RemoteHostSettings), typeof(MountedDirectoryEntryEditor), new PropertyMetadata());


		public RemoteHostSettings RemoteHost
		{
			get { return (RemoteHostSettings)GetValue(RemoteHostProperty); }
			set { SetValue(RemoteHostProperty, value); }
		}


		public static readonly DependencyProperty EntryProperty =
			DependencyProperty.Register("Entry", typeof(MountedDirectoryEntry), typeof(MountedDirectoryEntryEditor), new PropertyMetadata());

		public MountedDirectoryEntry Entry
		{
			get { return (MountedDirectoryEntry)GetValue(EntryProperty); }
			set { SetValue(EntryProperty, value); }
		}

		/// <summary>
		/// Defaults to Invalid until an entry or binding supplies a mode.
		/// </summary>
		public static readonly DependencyProperty ModeProperty =
			DependencyProperty.Register("Mode", typeof(MountMode), typeof(MountedDirectoryEntryEditor), new PropertyMetadata(MountMode.Invalid));

		public MountMode Mode
		{
			get { return (MountMode)GetValue(ModeProperty); }
			set { SetValue(ModeProperty, value); }
		}

		public static readonly DependencyProperty WindowsProjectDirectoryProperty =
			DependencyProperty.Register("WindowsProjectDirectory", typeof(string), typeof(MountedDirectoryEntryEditor), new PropertyMetadata());

		public string WindowsProjectDirectory
		{
			get { return (string)GetValue(WindowsProjectDirectoryProperty); }
			set { SetValue(WindowsProjectDirectoryProperty, value); }
		}

		void ConfigureWindowsFolder_Click(object sender, RoutedEventArgs e)
		{
			try { Controller.ConfigureWindowsMount(); }
			catch (Exception ex) { MessageDialogs.HandleException(ex); }
		}

		void ConfigureLinuxFolder_Click(object sender, RoutedEventArgs e)
		{
			try { Controller.ConfigureLinuxMount(); }
			catch (Exception ex) { MessageDialogs.HandleException(ex); }
		}

		void EstablishLinuxMount_Click(object sender, RoutedEventArgs e)
		{
			try { Controller.EstablishLinuxMount(); }
			catch (Exception ex) { MessageDialogs.HandleException(ex); }
		}

		void EstablishWindowsMount_Click(object sender, RoutedEventArgs e)
		{
			try { Controller.EstablishWindowsMount(); }
			catch (Exception ex) { MessageDialogs.HandleException(ex); }
		}
		void TestMapping_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// Same context lookup as for RemoteHost. Here failures, including incomplete
				// settings, are shown in a message dialog.
				var context = TryFindResource("DravidorProjectContextProvider") as IProjectContextSource;
				var variables = ((ProjectContext4)context?.GetMostRecentProjectContext())?.CommandTransformer;
				Controller.TestMapping(variables);
			}
			catch (Exception ex)
			{
				MessageDialogs.HandleException(ex);
			}
		}

		public class ControllerImpl : NotifyPropertyChangedImpl
		{
			public ControllerImpl()
			{
			}

			/// <summary>
			/// Invalid is not among the modes offered.
			/// </summary>
			public MountMode[] Modes => new[] { MountMode.SharedWindowsDirectory, MountMode.SharedUnixDirectory, MountMode.UserProvidedMount };

			public string ProductName => "VisualKernel";

			bool _UseProjectDir;

			/// <summary>
			/// Its change is raised together with UseProjectDir.
			/// </summary>
			public bool DontUseProjectDir => !UseProjectDir;

			public bool UseProjectDir
			{
				get => _UseProjectDir;
				set
				{
					_UseProjectDir = value;
					OnPropertyChanged(nameof(UseProjectDir));
					OnPropertyChanged(nameof(DontUseProjectDir));
				}
			}

			string _WindowsProjectDir;

			public string WindowsProjectDirectory
			{
				get => _WindowsProjectDir;
				set
				{
					_WindowsProjectDir = value;
					OnPropertyChanged(nameof(WindowsProjectDirectory));
					UpdateProjectDirectoryCheckbox();
				}
			}

			MountMode _Mode;

			public MountMode Mode
			{
				get => _Mode;
				set
				{
					_Mode = value;
					OnPropertyChanged(nameof(Mode));
					UpdateProjectDirectoryCheckbox();
					UpdateDerivedPath();
				}
			}

			string _LocalPath;

			public string LocalPath
			{
				get => _LocalPath;
				set
				{
					_LocalPath = value;
					OnPropertyChanged(nameof(LocalPath));
					UpdateDerivedPath();
				}
			}

			/// <summary>
			/// With UseProjectDir in SharedWindowsDirectory mode, saved settings get "" while
			/// mapping operations get the real project directory. E.g. project dir C:\P stores
			/// LocalDirectory "" but is mapped as C:\P.
			/// </summary>
			string GetEffectiveLocalPath(bool forSettings)
			{
				if (UseProjectDir && Mode == MountMode.SharedWindowsDirectory)
					return forSettings ? "" /*The implied local directory is the actual project directory*/ : _WindowsProjectDir;
				else
					return LocalPath;
			}

			bool _SuppressPathChangeWarnings;

			public bool SuppressPathChangeWarnings
			{
				get => _SuppressPathChangeWarnings;
				set
				{
					_SuppressPathChangeWarnings = value;
					OnPropertyChanged(nameof(SuppressPathChangeWarnings));
				}
			}


			string _RemotePath;

			public string RemotePath
			{
				get => _RemotePath;
				set
				{
					_RemotePath = value;
					OnPropertyChanged(nameof(RemotePath));
					UpdateDerivedPath();
				}
			}

			/// <summary>
			/// Only SharedWindowsDirectory mode is affected. A local path equal to the project
			/// directory, the literal "$(ProjectDir)", or empty ticks UseProjectDir and normalizes
			/// LocalPath. E.g. "" with no known project directory becomes "$(ProjectDir)". Setting
			/// LocalPath here also triggers a path recomputation.
			/// </summary>
			void UpdateProjectDirectoryCheckbox()
			{
				if (Mode == MountMode.SharedWindowsDirectory)
				{
					if (LocalPath == _WindowsProjectDir || LocalPath == "$(ProjectDir)" || string.IsNullOrEmpty(LocalPath))
					{
						UseProjectDir = true;
						LocalPath = _WindowsProjectDir ?? "$(ProjectDir)";
					}
					else
						UseProjectDir = false;
				}
			}

			public MountedDirectoryEntry GetEntry(RemoteHostSettings remoteHost)
			{
				return new MountedDirectoryEntry
				{
					Mode = Mode,
					LocalDirectory = GetEffectiveLocalPath(true),
					RemoteDirectory = RemotePath,
					RemoteHost = remoteHost,
					SuppressPathChangeWarnings = SuppressPathChangeWarnings
				};
			}

			ReentrancyGuard _PathRecomputationSync = new ReentrancyGuard();

			/// <summary>
			/// Holding the guard makes each setter's UpdateDerivedPath return early. The single
			/// call after release then derives from all new fields, rather than from a new Mode
			/// combined with stale paths.
			/// </summary>
			public void ApplyEntry(MountedDirectoryEntry value)
			{
				if (value == null)
					value = new MountedDirectoryEntry();

				using (_PathRecomputationSync.Enter())
				{
					Mode = value.Mode;
					LocalPath = value.LocalDirectory;
					RemotePath = value.RemoteDirectory;
					SuppressPathChangeWarnings = value.SuppressPathChangeWarnings;
					UpdateProjectDirectoryCheckbox();
				}
				UpdateDerivedPath();
			}

			/// <summary>
			/// Unix mode derives the local path from the remote one, and Windows mode derives the
			/// remote path from the effective local one. A failed mapping clears the derived path
			/// to null. UserProvidedMount derives nothing.
			/// </summary>
			void UpdateDerivedPath()
			{
				using (var scope = _PathRecomputationSync.Enter())
				{
					if (!scope.Entered)
						return;

					// Setting LocalPath or RemotePath below calls back into this method, but the
					// held guard stops the recursion.
					switch (Mode)
					{
						case MountMode.SharedUnixDirectory:
							{
								var local = LocalPath;
								var valid = HostHelpers.AppServices.HostConnectionFactory.PathMapper.EnsureUnixMapping(_RemoteHost, RemotePath, ref local, false, null);
								LocalPath = valid ? local : null;
							}
							break;
						case MountMode.SharedWindowsDirectory:
							{
								var remote = RemotePath;
								var valid = HostHelpers.AppServices.HostConnectionFactory.PathMapper.EnsureWindowsMapping(_RemoteHost, GetEffectiveLocalPath(false), ref remote, false, null);
								RemotePath = valid ? remote : null;
							}
							break;
					}
				}
			}

			/// <summary>
			/// Set only through SetRemoteHost, which raises no change and does not recompute paths.
			/// </summary>
			RemoteHostSettings _RemoteHost;

			public void SetRemoteHost(RemoteHostSettings remoteHostSettings)
			{
				_RemoteHost = remoteHostSettings;
			}

			public void EstablishWindowsMount()
			{
				// Paths are recomputed only when sharing reports success.
				if (HostHelpers.AppServices.HostConnectionFactory.PathMapper.ShareFolder(GetEffectiveLocalPath(false), _RemoteHost))
					UpdateDerivedPath();
			}

			public void EstablishLinuxMount()
			{
				if (HostHelpers.AppServices.HostConnectionFactory.PathMapper.ConfigureLinuxShare(RemotePath, _RemoteHost))
					UpdateDerivedPath();
			}

			public void ConfigureLinuxMount()
			{
				var frm = new SharedFolderManagerForm();
				// The folder is selected once the form is shown. Paths are recomputed after the
				// modal form closes, whatever the user did.
				frm.Shown += (s, e2) => frm.SelectMountedFolder(_RemoteHost, RemotePath);
				frm.ShowModal();
				UpdateDerivedPath();
			}

			public void ConfigureWindowsMount()
			{
				var frm = new SharedFolderManagerForm();
				frm.Shown += (s, e2) => frm.SelectFolderAndHost(GetEffectiveLocalPath(false), _RemoteHost);
				frm.ShowModal();
				UpdateDerivedPath();
			}

			public void TestMapping(VariableManager variables)
			{
				var details = new System.Collections.Generic.List<string>();

				// Both paths and the host are expanded when variables are available; otherwise the
				// raw values are used.
				var effectiveLocal = variables?.ExpandVariables(GetEffectiveLocalPath(false)) ?? GetEffectiveLocalPath(false);
				var effectiveRemote = variables?.ExpandVariables(RemotePath) ?? RemotePath;

				// Thrown to the click handler, which shows it to the user.
				if (string.IsNullOrEmpty(effectiveLocal) || string.IsNullOrEmpty(effectiveRemote))
					throw new Exception("Incomplete settings. Please fix them first.");

				// Each message from the mapper's callback is kept, to be listed as details if the
				// test fails.
				bool success = HostHelpers.AppServices.HostConnectionFactory.PathMapper.TestMapping(variables?.ExpandVariables(_RemoteHost) ?? _RemoteHost, effectiveLocal, effectiveRemote, (s, t) => details.Add(s));
				if (success)
					MessageDialogs.ShowInfo("Test succeeded. Both local and remote paths appear to be pointing to the same location!");
				else
					MessageDialogs.ShowErrorWithDetails("Test failed. " + effectiveLocal + " is not mapped to " + effectiveRemote + ".", details);
			}
		}
	}
}
