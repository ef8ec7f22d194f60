/*
 * A wizard page where the user chooses how Windows reaches source files on a Linux host: direct
 * SSH access, one of two share-based mappings, downloading a copy, or manually entered paths. The
 * page builds a ControllerImpl, binds it as DataContext, and forwards share-setup and list-edit
 * events to it. SetCommonSettings must run first to supply the host and paths. After that, every
 * change to a mode property reruns UpdateSharedFolderStatus, which recomputes
 * _VerifiedLocalDirectory, _VerifiedRemoteDirectory and FolderMapping.
 * CheckInputsAndReturnErrorIfAny reads those verified directories, CommitPage validates strictly
 * or downloads the sources, and ExportCommonSettings turns the chosen mode into
 * LinuxSourceDispositionSettings.
 */
using System;
using System.IO;
using System.Linq;
using ManagedLibSSH2;
using ManagedLibSSH2.QuickSync;
using ZalmeZa.Commands;
using MeldeTia.Tools;
using VisualGDB.Wizard.Linux;
using VelmeNex.WPF;
using System.Windows;
using VisualGDB.Common_GUI;
using System.Windows.Forms;
using VisualGDBProjectHelpers;
using static VelmeNex.WPF.FilesAndLists.BasicListEditor;
using VisualGDB.WPF.Wizards.Linux.SourceDisposition;
using static VisualGDB.WPF.Wizards.Linux.SourceDisposition.WizardMountSetupControl;
using static VisualGDB.WPF.Wizards.FolderMappingVisualizer;

namespace VisualGDB.WPF.Wizards.Linux.SourceDisposition
{
	internal partial class LinuxSourceDispositionImportPage
	{
		/// <summary>
		/// deleteDisappearedFiles is only stored by the controller and later copied into the
		/// transfer record that ExportCommonSettings builds for download mode.
		/// </summary>
		public LinuxSourceDispositionImportPage(bool deleteDisappearedFiles, LinuxSourceDispositionPageControllerBase.DirectSSHHintMode directSSHHint = LinuxSourceDispositionPageControllerBase.DirectSSHHintMode.CMake)
		{
			InitializeComponent();
			var controller = new ControllerImpl(this, deleteDisappearedFiles) { DirectSSHHint = directSSHHint };
			Controller = controller;
			DataContext = controller;
		}

		/// <summary>
		/// Uses false for deleteDisappearedFiles and the CMake direct-SSH hint.
		/// </summary>
		public LinuxSourceDispositionImportPage() : this(false) { }

		public ControllerImpl Controller { get; }

		void SetupWindowsShare(object sender, SetupEventArgs e)
		{
			Controller.SetupWindowsShare(e);
		}

		void SetupLinuxShare(object sender, SetupEventArgs e)
		{
			Controller.SetupLinuxShare(e);
		}

		/// <summary>
		/// Splits on ';' and drops empty entries, so "src;;inc" becomes ["src","inc"]. The text is
		/// rewritten only when the picker is confirmed, and a null result clears it.
		/// </summary>
		void BasicListEditor_EditValue(object sender, EditListEventArgs e)
		{
			string[] dirs = e.Text?.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
			if (Controller.EditSubdirectoryList(ref dirs))
				e.Text = dirs == null ? null : string.Join(";", dirs);
		}

		public class ControllerImpl : LinuxSourceDispositionPageControllerBase
		{
			/// <summary>
			/// Remembers the last successful download so that a repeated Advance with the same
			/// source and destination, and a local folder that still exists, skips downloading
			/// again.
			/// </summary>
			private class CopyOperationResult
			{
				public string SourceLinuxDir, DestinationWindowsDir;
			}
			/// <summary>
			/// A handler sets handled to true to perform the download itself; otherwise CommitPage
			/// falls back to target.RunSync.
			/// </summary>
			public delegate void CustomDirectoryCopyHandler(TargetController target, DeploymentPlan rq, ref bool handled);
			public event CustomDirectoryCopyHandler DownloadRemoteDirectory;
			bool _DeleteDisappearedFiles;
			string _LocalSourceDirectory;
			CopyOperationResult _LastCopyResult;
			/// <summary>
			/// Ensures the default access mode is chosen only on the first real activation, so
			/// later activations keep the user's choice.
			/// </summary>
			bool _VisualsInitialized;
			
			/// <summary>
			/// Download mode starts with the file masks from the app settings and with "*.o" files
			/// excluded.
			/// </summary>
			public ControllerImpl(UIElement control, bool deleteDisappearedFiles = false) : base(control, "Source code access")
			{
				_DeleteDisappearedFiles = deleteDisappearedFiles;
				UploadedFileMasks = HostHelpers.AppServices.AppSettings.Common.Files.SourceTransferDefaultFileMasks;
				HasExcludedMasks = true;
				ExcludedMasks = "*.o";
			}

			public override void PreparePage(PageBase.ActivationMode activationMode)
			{
				base.PreparePage(activationMode);

				// Skipped under the Linux subsystem, whose mode SetCommonSettings forces to custom
				// paths. Setting either flag already triggers a refresh through OnPropertyChanged.
				if(!_VisualsInitialized && activationMode == PageBase.ActivationMode.Activate && !UseLinuxSubsystem)
				{
					if(DirectSSHModeSupported)
						UseDirectSSHAccess = true;
					else
						UploadSources = true;
					_VisualsInitialized = true;
					UpdateSharedFolderStatus();
				}
			}

			/// <summary>
			/// The setters below raise OnPropertyChanged even when the value is unchanged, so
			/// assigning a mode property always triggers a refresh.
			/// </summary>
			string _LinuxSourceDirectory;
			bool _UseDirectSSHAccess;
			bool _MountLinuxFolder;
			bool _MountWindowsFolder;
			bool _CanMountWindowsFolder;
			bool _UploadSources;
			string _UploadedFileMasks;
			bool _HasExcludedMasks;
			bool _HasSpecificSubdirectories;
			string _SpecificSubdirectories;
			string _ExcludedMasks;
			bool _UseCustomPaths;
			string _ManualLocalPath;
			public string LinuxSourceDirectory
			{
				get => _LinuxSourceDirectory;
				set { _LinuxSourceDirectory = value; OnPropertyChanged(nameof(LinuxSourceDirectory)); }
			}

			public bool UseDirectSSHAccess
			{
				get => _UseDirectSSHAccess;
				set { _UseDirectSSHAccess = value; OnPropertyChanged(nameof(UseDirectSSHAccess)); }
			}

			public bool MountLinuxFolder
			{
				get => _MountLinuxFolder;
				set { _MountLinuxFolder = value; OnPropertyChanged(nameof(MountLinuxFolder)); }
			}

			public bool MountWindowsFolder
			{
				get => _MountWindowsFolder;
				set { _MountWindowsFolder = value; OnPropertyChanged(nameof(MountWindowsFolder)); }
			}

			public bool CanMountWindowsFolder
			{
				get => _CanMountWindowsFolder;
				set { _CanMountWindowsFolder = value; OnPropertyChanged(nameof(CanMountWindowsFolder)); }
			}

			public bool UploadSources
			{
				get => _UploadSources;
				set { _UploadSources = value; OnPropertyChanged(nameof(UploadSources)); }
			}

			public string UploadedFileMasks
			{
				get => _UploadedFileMasks;
				set { _UploadedFileMasks = value; OnPropertyChanged(nameof(UploadedFileMasks)); }
			}

			public bool HasExcludedMasks
			{
				get => _HasExcludedMasks;
				set { _HasExcludedMasks = value; OnPropertyChanged(nameof(HasExcludedMasks)); }
			}

			public bool HasSpecificSubdirectories
			{
				get => _HasSpecificSubdirectories;
				set { _HasSpecificSubdirectories = value; OnPropertyChanged(nameof(HasSpecificSubdirectories)); }
			}

			public string SpecificSubdirectories
			{
				get => _SpecificSubdirectories;
				set { _SpecificSubdirectories = value; OnPropertyChanged(nameof(SpecificSubdirectories)); }
			}

			public string ExcludedMasks
			{
				get => _ExcludedMasks;
				set { _ExcludedMasks = value; OnPropertyChanged(nameof(ExcludedMasks)); }
			}

			public bool UseCustomPaths
			{
				get => _UseCustomPaths;
				set { _UseCustomPaths = value; OnPropertyChanged(nameof(UseCustomPaths)); }
			}
			public string ManualLocalPath
			{
				get => _ManualLocalPath;
				set { _ManualLocalPath = value; OnPropertyChanged(nameof(ManualLocalPath)); }
			}

			/// <summary>
			/// _SuppressStateVisualization stops each property assignment inside the try from
			/// refreshing the mapping. The finally block clears the flag even on failure, but the
			/// single refresh after the try runs only when no exception escapes.
			/// </summary>
			public void SetCommonSettings(RemoteHostSettings host, string vsProjectFileDir, string vsProjectFileBase, string remoteSourceDir, string localSourceDirOverride, bool supportsDirectAccess)
			{
				try
				{
					var sfs = HostHelpers.GlobalServices.GetHostSettings(host, HostRoles.SourceSettings.DefaultSettings);
					DirectSSHModeSupported = supportsDirectAccess;
	
					var userFriendlyName = RemoteHostSettings.GetUserFriendlyComputerName(host) ?? "remote computer";

					_SuppressStateVisualization = true;
					_RemoteHost = host;
					_VSProjectDirectory = vsProjectFileDir;
					// An empty or null override falls back to the project directory as the
					// download destination.
					if (string.IsNullOrEmpty(localSourceDirOverride))
						_LocalSourceDirectory = _VSProjectDirectory;
					else
						_LocalSourceDirectory = localSourceDirOverride;


					_RemoteHost = host;
					OnPropertyChanged(nameof(HostName));
					RemoteFSAccessor.RegisterFSAccessor((Control as FrameworkElement).Resources, host, null);
					LinuxSourceDirectory = remoteSourceDir;

					// If the path mapper resolves the remote directory to a local path,
					// MountWindowsFolder is preselected. Otherwise the Samba lookup runs silently,
					// and MountLinuxFolder is chosen only if that lookup verified a local
					// directory.
					var devDir = HostHelpers.AppServices.HostConnectionFactory.PathMapper.ResolveLocalPath(host, remoteSourceDir, out string mount, out string remoteMount, out string cifsFlags);
					if (devDir != null)
					{
						MountWindowsFolder = CanMountWindowsFolder = true;
					}
					else
					{
						CanMountWindowsFolder = false;
						UpdateFolderMappingForSambaShare(FolderValidationMode.ScanDatabaseSilently, LinuxSourceDirectory);
						if (!string.IsNullOrEmpty(_VerifiedLocalDirectory))
							MountLinuxFolder = true;
					}

					// Under the Linux subsystem, custom paths are forced on and the local path is
					// converted from the remote path. If no host source settings are found, this
					// yields null.
					ManualLocalPath = vsProjectFileDir;
					if (UseLinuxSubsystem)
					{
						UseCustomPaths = true;
						ManualLocalPath = sfs?.WSLPathToWindows(remoteSourceDir);
					}
				}
				finally
				{
					_SuppressStateVisualization = false;
				}
				UpdateSharedFolderStatus();
			}
	
			/// <summary>
			/// Clears both verified directories, then handles only the first mode flag that is set,
			/// in order: direct SSH, Linux share, Windows mount, download, custom paths. With no
			/// flag set, both stay null and CheckInputs reports an error. The final event lets the
			/// wizard re-run CheckInputsAndReturnErrorIfAny.
			/// </summary>
			void UpdateSharedFolderStatus(FolderValidationMode mode = FolderValidationMode.ScanDatabaseSilently)
			{
				if (_SuppressStateVisualization || _RemoteHost == null) return;

				_VerifiedLocalDirectory = _VerifiedRemoteDirectory = null;

				if (UseDirectSSHAccess)
				{
					UpdateFolderMappingForDirectAccess(LinuxSourceDirectory);
				}
				else if (MountLinuxFolder)
				{
					UpdateFolderMappingForSambaShare(mode, LinuxSourceDirectory);
				}
				else if (MountWindowsFolder)
				{
					var devDir = HostHelpers.AppServices.HostConnectionFactory.PathMapper.ResolveLocalPath(_RemoteHost, LinuxSourceDirectory, out string mount, out string remoteMount, out string cifsFlags);
					// With no matching mount point, the mapping is shown as none. The method
					// throws only during strict validation from CommitPage.
					if (devDir == null)
					{
						FolderMapping = new MappingLayout(_RemoteHost, null, LinuxSourceDirectory, MappingMode.None);
						_VerifiedLocalDirectory = null;
						if(mode == FolderValidationMode.ValidateAndThrow)
							throw new Exception("Cannot find a mount point containing " + LinuxSourceDirectory);
					}
					else
					{
						// In strict mode, the mapping is also checked on the host. A failure
						// clears both verified directories and shows the collected output, but
						// does not throw.
						_VerifiedLocalDirectory = devDir;
						_VerifiedRemoteDirectory = LinuxSourceDirectory;
						FolderMapping = new MappingLayout(_RemoteHost, mount, remoteMount, cifsFlags, MappingMode.SharedWin);
						if (mode == FolderValidationMode.ValidateAndThrow)
						{
							var errorOutput = new DetailedErrorDialog.OutputBuffer();
							var pathCopy = LinuxSourceDirectory;
							// EnsureWindowsMapping may change pathCopy through ref, so a copy is
							// passed to keep LinuxSourceDirectory unchanged.
							if (!HostHelpers.AppServices.HostConnectionFactory.PathMapper.EnsureWindowsMapping(_RemoteHost, devDir, ref pathCopy, true, new OutputLineHandler2(errorOutput.OnOutput)))
							{
								_VerifiedLocalDirectory = _VerifiedRemoteDirectory = null;
								ShowMappingValidationErrorForm(errorOutput.Lines);
							}
						}
					}
				}
				else if(UploadSources)
				{
					// The remote directory is passed twice, so the download layout uses it in both
					// of its remote positions.
					UpdateFolderMappingForTransferMode(_LocalSourceDirectory, LinuxSourceDirectory, LinuxSourceDirectory);
				}
				else if (UseCustomPaths)
				{
					// Under the Linux subsystem, manual paths are only scanned silently and never
					// throw, even in strict mode.
					if(UseLinuxSubsystem)
						UpdateFolderMappingForManualMode(FolderValidationMode.ScanDatabaseSilently, ManualLocalPath, LinuxSourceDirectory);
					else
						UpdateFolderMappingForManualMode(mode, ManualLocalPath, LinuxSourceDirectory);
				}
	
				RaiseInputsValidChangedEvent();
			}

			/// <summary>
			/// Direct SSH is accepted without verified directories. Every other mode needs both
			/// directories to have been verified by the last refresh.
			/// </summary>
			public override string CheckInputsAndReturnErrorIfAny()
			{
				if (UseDirectSSHAccess)
					return null;

				if (!MountWindowsFolder && !MountLinuxFolder && !UseCustomPaths && !UploadSources)
					return "Please specify how to access source files";

				if (_VerifiedLocalDirectory == null || _VerifiedRemoteDirectory == null)
					return "Please specify a remote directory that can be accessed from the Windows computer.";

				return null;
			}

			/// <summary>
			/// A folder is preselected only when a verified remote directory exists. The status is
			/// refreshed after the dialog closes, whatever the user did.
			/// </summary>
			internal void SetupWindowsShare(SetupEventArgs e)
			{
				var frm = new SharedFolderManagerForm();
				if (!string.IsNullOrEmpty(_VerifiedRemoteDirectory))
					frm.Shown += (s, e2) => frm.SelectFolderAndHost(_VerifiedRemoteDirectory, _RemoteHost);
				frm.ShowModal();

				UpdateSharedFolderStatus();
			}

			/// <summary>
			/// With a valid target directory, the manager opens on the mounted folder. Otherwise,
			/// the status is refreshed only if ConfigureLinuxShare reports success.
			/// </summary>
			internal void SetupLinuxShare(SetupEventArgs e)
			{
				if (e.TargetDirectoryIsValid)
				{
					var frm = new SharedFolderManagerForm();
					frm.Shown += (s, e2) => frm.SelectMountedFolder(_RemoteHost, LinuxSourceDirectory);
					frm.ShowModal();
					UpdateSharedFolderStatus();
				}
				else if(HostHelpers.AppServices.HostConnectionFactory.PathMapper.ConfigureLinuxShare(LinuxSourceDirectory, _RemoteHost))
				{
					UpdateSharedFolderStatus();
				}
			}

			/// <summary>
			/// LinuxSourceDirectory is not in this list, so changing it alone does not recompute
			/// the mapping.
			/// </summary>
			protected override void OnPropertyChanged(string name)
			{
				base.OnPropertyChanged(name);

				if (name == nameof(ManualLocalPath) || name == nameof(UploadSources) || name == nameof(UseDirectSSHAccess) || name == nameof(MountWindowsFolder) || name == nameof(MountLinuxFolder) || name == nameof(UseCustomPaths))
					UpdateSharedFolderStatus();
			}

			/// <summary>
			/// In modes other than download, strict validation can throw before base.CommitPage
			/// runs, which blocks advancing.
			/// </summary>
			public override void CommitPage(PageBase.CommitMode commitMode)
			{
				if (commitMode == PageBase.CommitMode.Advance && !UploadSources)
					UpdateSharedFolderStatus(FolderValidationMode.ValidateAndThrow);

				base.CommitPage(commitMode);

				if (commitMode == PageBase.CommitMode.Advance && UploadSources)
				{
					if (_LastCopyResult != null && _LastCopyResult.SourceLinuxDir == LinuxSourceDirectory && _LastCopyResult.DestinationWindowsDir == _LocalSourceDirectory && Directory.Exists(_LocalSourceDirectory))
						return;

					// The local folder is created before the transfer starts, so Directory.Exists
					// in the cache check holds afterwards.
					using (var target = HostHelpers.AppServices.HostConnectionFactory.OpenTarget(_RemoteHost, AccessFlags8.None, null))
					{
						Directory.CreateDirectory(_LocalSourceDirectory);

						try
						{
							var frq = new DeploymentPlan()
							{
								Source = SyncDirection.Download,
								Target = _LocalSourceDirectory,
								Destination = LinuxSourceDirectory,
								OverwriteTrigger = QuickSyncOverwriteTrigger.Always
							};
							if (HasExcludedMasks)
							{
								// For example, "*.o;;*.tmp" becomes the rules "-*.o" and "-*.tmp",
								// followed by MatchAll. If nothing remains after filtering,
								// Excludes is left unset.
								var excludeMasks = (ExcludedMasks ?? "").Split(';').Where(x => x.Length > 0).ToArray();
								if (excludeMasks.Length > 0)
								{
									frq.Excludes = excludeMasks.Select(m => PathMask.FromIgnoreRule("-" + m, false)).AppendSlow(PathMask.MatchAll).ToArray();
								}
							}

							if (HasSpecificSubdirectories)
							{
								// Unlike the exclude masks, this split keeps empty entries, so
								// "a;" passes an empty string as well.
								frq.Includes = PathMask.CreateIncludeMasks((SpecificSubdirectories ?? "").Split(new[] { ';' }), false);
							}

							bool handled = false;
							DownloadRemoteDirectory?.Invoke(target, frq, ref handled);
							if (!handled)
								target.RunSync(new[] { frq }, null, "Downloading remote sources", null, false);

							// The result is cached only after the transfer completes, so a failed
							// download is retried on the next Advance.
							_LastCopyResult = new CopyOperationResult() { SourceLinuxDir = LinuxSourceDirectory, DestinationWindowsDir = _LocalSourceDirectory };
						}
						catch (Exception ex)
						{
							// The error is shown to the user, then rethrown as
							// OperationCanceledException in place of the original exception.
							MessageDialogs.HandleException(ex);
							throw new OperationCanceledException();
						}
					}
				}
			}

			/// <summary>
			/// The local path is stored as "$(ProjectDir)" when it equals vsProjectDir ignoring
			/// case, so "C:\Proj" matches "c:\proj".
			/// </summary>
			public LinuxSourceDispositionSettings ExportCommonSettings(string vsProjectDir)
			{
				var rs = new LinuxSourceDispositionSettings();
				rs.AlternativeSourceDirectory_Local = _VerifiedLocalDirectory;
				rs.AlternativeBuildDirectoryEncodedWithVars = null;
				rs.UnexpandedRemoteSourceDirectory = _VerifiedRemoteDirectory;

				string loc = _VerifiedLocalDirectory, vsDir = vsProjectDir;
				if (String.Compare(loc, vsDir, true) == 0)
					loc = "$(ProjectDir)";
				if (UseDirectSSHAccess)
				{
					// In direct mode the remote directory comes from LinuxSourceDirectory,
					// replacing the verified one, which may be null.
					rs.RemoteDirectoryForDirectAccess = rs.UnexpandedRemoteSourceDirectory = LinuxSourceDirectory;
				}
				else if (UploadSources)
				{
					rs.SourcesDownloadedFromRemoteMachine = true;
					var record = new VisualGDBProjectHelpers.SourceTransferAction();
					record.FileMasks = (UploadedFileMasks ?? "").Split(';').Where(x => x.Length > 0).ToList();
					record.IncludeSubdirectories = true;
					record.LocalDirectory = loc;
					record.RemoteDirectory = LinuxSourceDirectory;
					record.TransferNewFilesOnly = true;
					record.RemoteHost = _RemoteHost;
					record.DeleteDisappearedFiles = _DeleteDisappearedFiles;
					rs.SourceTransferRecord = record;
				}
				else
				{
					// When neither share flag is set, which covers custom paths, the entry is
					// recorded as a manual mapping.
					rs.MountRecord = new MountedDirectoryEntry()
					{
						LocalDirectory = loc,
						RemoteDirectory = _VerifiedRemoteDirectory,
						Mode = MountWindowsFolder ? VisualGDBProjectHelpers.MountMode.SambaShareCreatedFromLinux :
							  MountLinuxFolder ? VisualGDBProjectHelpers.MountMode.LinuxShareMountedInWindows : VisualGDBProjectHelpers.MountMode.ManualMapping,
						RemoteHost = _RemoteHost
					};
				}

				return rs;
			}

			/// <summary>
			/// Returns true and replaces dirs only when the picker is confirmed; otherwise dirs is
			/// left untouched.
			/// </summary>
			public bool EditSubdirectoryList(ref string[] dirs)
			{
				var settings = new VisualGDB.Common_GUI.WPF.SubdirectoryPickerWindow.DirectoryPickerWindowSettings()
				{
					Prompt = "Please select the directories to transfer.",
					ShowFileNodes = true,
					InitialValues = dirs,
					RootFolder = _LinuxSourceDirectory,
					RemoteHost = _RemoteHost
				};

				var frm = new VisualGDB.Common_GUI.WPF.SubdirectoryPickerWindow(settings);

				if (frm.ShowDialog() == true)
				{
					dirs = frm.Controller.SelectedDirectories;
					return true;
				}
				return false;
			}
		}
	}
}
