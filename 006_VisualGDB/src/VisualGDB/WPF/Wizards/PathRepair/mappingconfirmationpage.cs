/*
 * Runs a small wizard that repairs source path mappings between local files and the paths the
 * debugger reports, and in the breakpoint flow it also retries unresolved breakpoints. Each page
 * controller is wired through ConfigurePage and ExportData handlers to a shared State or
 * ReverseState object. A choice exported by an earlier page is read when a later page is
 * configured, so the pages must run in wizard order. Candidate rules come from walking both paths
 * up their parent directories, and on finishing the chosen rule is inserted at the front of the
 * mapping list and breakpoints are refreshed. The result is the updated mapping, or null when the
 * dialog does not return true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Markup;
using VisualGDBProjectHelpers;
using System.Windows.Input;
using VisualGDB.GUI.WPF;
using ZalmeZa.Commands;
using Dravidor;
using MeldeTia.Tools;

namespace VisualGDB.WPF.Wizards.PathRepair
{
	/// <summary>
	/// Interaction logic for MappingConfirmationPage.xaml
	/// </summary>
	internal partial class MappingConfirmationPage : System.Windows.Controls.UserControl
	{
		public MappingConfirmationPage()
		{
			Controller = new ControllerImpl(this);
			InitializeComponent();
		}

		public ControllerImpl Controller { get; }

		public class ControllerImpl : WPFWizardPageController
		{
			private bool _SolvedByReloadingSymbols;
			private PathRepairWizard.SuggestedPathMapping _BaseMapping;
			private RemoteHostSettings _RemoteHost;

			public ControllerImpl(System.Windows.UIElement control) : base(control, "Create Mapping")
			{
			}

			public bool SolvedByReloadingSymbols { get { return _SolvedByReloadingSymbols; } set { _SolvedByReloadingSymbols = value; OnPropertyChanged("SolvedByReloadingSymbols"); RaiseInputsValidChangedEvent(); } }

			public SourceDirMapping OriginalMappings { get; private set; }
			public PathRepairWizard.SuggestedPathMapping BaseMapping { get { return _BaseMapping; } set { _BaseMapping = value; OnPropertyChanged("BaseMapping");
					// Setting a base mapping regenerates the candidate list and selects the first
					// candidate, which is the one closest to the original files. A null base or no
					// candidates leaves SelectedMapping null.
					AllMappings = value?.ComputeGenericSuggestions(); SelectedMapping = AllMappings?.FirstOrDefault(); } }

			PathRepairWizard.SuggestedPathMapping _SelectedMapping;
			public PathRepairWizard.SuggestedPathMapping SelectedMapping { get { return _SelectedMapping; } set { _SelectedMapping = value; OnPropertyChanged("SelectedMapping"); RaiseInputsValidChangedEvent(); } }

			PathRepairWizard.SuggestedPathMapping[] _AllMappings;
			public PathRepairWizard.SuggestedPathMapping[] AllMappings { get { return _AllMappings; } set { _AllMappings = value; OnPropertyChanged("AllMappings"); } }

			/// <summary>
			/// OriginalMappings is set before BaseMapping. SolvedByReloadingSymbols is set last, so
			/// its setter revalidates once the selection is in place.
			/// </summary>
			public void Initialize(PathRepairWizard.SuggestedPathMapping mapping, bool solvedByReloadingSymbols, RemoteHostSettings remoteHost, SourceDirMapping allMappings)
			{
				_RemoteHost = remoteHost;
				OriginalMappings = allMappings;
				BaseMapping = mapping;
				SolvedByReloadingSymbols = solvedByReloadingSymbols;
			}


			public override string CheckInputsAndReturnErrorIfAny()
			{
				// When reloading symbols already fixed the problem, no rule is needed and the page
				// passes without a selection.
				if (!SolvedByReloadingSymbols && SelectedMapping == null)
					return "Please select a valid path mapping rule";
				return base.CheckInputsAndReturnErrorIfAny();
			}

			public void HandleDoubleClick()
			{
				RequestNextOrFinish();
			}

			public void EditMappingsManually()
			{
				// The Mapping from the dialog replaces OriginalMappings only when the dialog
				// returns true; ExportData then hands it to the wizard state.
				var wnd = new PathMappingEditWindow(null, null, _RemoteHost);
				wnd.Mapping = OriginalMappings;
				if(HostHelpers.ShowWindowDialog(wnd) == true)
				{
					OriginalMappings = wnd.Mapping;
				}
			}

		}

		private void ListView_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			Controller.HandleDoubleClick();
		}

		private void EditMappingsManaully_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			Controller.EditMappingsManually();
		}
	}

	internal static class PathRepairWizard
	{
		private class State
		{
			public PathRepairWizard.FileEntry SelectedLocalFile;
			public string TargetPath;
			public bool SolvedByReloadingSymbols;
			public PathRepairWizard.SuggestedPathMapping FinalRule;
			public SourceDirMapping FinalMapping;
			public State(SourceDirMapping mapping)
			{
				FinalMapping = mapping;
			}

			internal void Commit(DebugSession wrapper, List<DebuggerSession.BreakpointManager.Breakpoint2> breakpoints)
			{
				// Nothing is written when reloading symbols fixed the paths, since no rule is
				// required in that case.
				if (SolvedByReloadingSymbols)
					return;

				// The new rule goes ahead of the existing entries, and retried breakpoints
				// translate their local paths through the updated FinalMapping.
				FinalMapping.Directories.Insert(0, FinalRule.Complete());
				foreach (var bp in breakpoints)
				{
					if (!bp.HasLocations)
					{
						if (bp.LocationText != null)
						{
							PathRepairWizard.FixBreakpoints(wrapper.Debugger, breakpoints, f => FinalMapping.LocalSourcePathToGDBSourcePath(f, wrapper.PathSettings, true));
						}
					}
				}
				HostHelpers.AppServices.ProjectRegistry.RefreshBreakpoints(wrapper);
			}
		}
		public static SourceDirMapping Run(DebugSession wrapper, List<DebuggerSession.BreakpointManager.Breakpoint2> breakpoints, string specificLocalFile)
		{
			var sourcePage = new SourceFileSelectionPage().Controller;
			var targetPage = new TargetFileSelectionPage().Controller;
			var mappingPage = new MappingConfirmationPage().Controller;


			var state = new State(wrapper.SourceMapper?.directoryMapping);
			sourcePage.ConfigurePage += (p) => sourcePage.Initialize(breakpoints);
			sourcePage.ExportData += (p) => state.SelectedLocalFile = sourcePage.SelectedFile;
			targetPage.ConfigurePage += (p) => targetPage.Initialize(state.SelectedLocalFile, wrapper.Debugger, state.FinalMapping, wrapper.PathSettings, wrapper.HostConnection?.RemoteSettings, breakpoints);
			targetPage.ExportData += (p) =>
			{
				state.TargetPath = targetPage.SelectedFile;
				state.SolvedByReloadingSymbols = targetPage.SolvedByReloadingSymbols;
			};
			// The base rule pairs the whole local file path with the whole target path, and
			// ComputeGenericSuggestions then widens it to directory pairs.
			mappingPage.ConfigurePage += (p) => mappingPage.Initialize(new SuggestedPathMapping(state.SelectedLocalFile?.Path, state.TargetPath), state.SolvedByReloadingSymbols,
																		wrapper.HostConnection?.RemoteSettings, state.FinalMapping);
			mappingPage.ExportData += (p) => { state.FinalRule = mappingPage.SelectedMapping; state.FinalMapping = mappingPage.OriginalMappings; };

			// With a specific file, null replaces the source-selection page in the list below, and
			// this entry takes the place of that page's exported choice.
			if(!string.IsNullOrEmpty(specificLocalFile))
			{
				state.SelectedLocalFile = new FileEntry(specificLocalFile);
			}


			var wnd = new WPFWizardWindow("Diagnose Path Mapping Problems",
										DataExtensions.WhereNotNullArray(new WPFWizardPageController[] {
										string.IsNullOrEmpty(specificLocalFile) ? sourcePage : null,
										targetPage,
										mappingPage }))
			{ MinWidth = 800, MinHeight = 400 };
			wnd.Controller.ShowBanner = false;
			// Commit is attached to WizardFinishing, and the resulting mapping is returned only
			// when the dialog result is true.
			wnd.Controller.WizardFinishing += (s, e) => { state.Commit(wrapper, breakpoints); };

			if (HostHelpers.ShowWindowDialog(wnd) == true)
				return state.FinalMapping;
			else
				return null;
		}

		public static SourceDirMapping RunForAutoDownloadedFile(DebugSession wrapper, string filePath)
		{
			var extension = PathHelper.GetExtension(filePath);
			var nameOnly = PathHelper.GetFileName(filePath);
			var matchingFiles = new List<string>();
			// Candidates are the values that GetPropertyValues returns for the extension key,
			// across every project from GetProjects(false), whose file name equals that of
			// filePath under a case-sensitive comparison.
			foreach (var configuration in HostHelpers.AppServices.ProjectRegistry.ProjectCollection.GetProjects(false))
				matchingFiles.AddRange(configuration.GetPropertyValues(extension).Where(f => PathHelper.GetFileName(f) == nameOnly));

			var targetPage = new TargetLocalFileSelectionPage().Controller;
			var mappingPage = new MappingConfirmationPage().Controller;

			var state = new ReverseState(wrapper.SourceMapper?.directoryMapping);
			targetPage.ConfigurePage += (p) => targetPage.Initialize(filePath, matchingFiles);
			targetPage.ExportData += (p) => state.LocalPath = targetPage.SelectedFile;
			// Here the chosen local file is the local side and the downloaded filePath is the
			// target side. No remote host is passed, and the solved-by-reloading flag is fixed at
			// false, so a rule must be selected.
			mappingPage.ConfigurePage += (p) => mappingPage.Initialize(new SuggestedPathMapping(state.LocalPath, filePath), false, null, state.FinalMapping);
			mappingPage.ExportData += (p) => { state.FinalRule = mappingPage.SelectedMapping; state.FinalMapping = mappingPage.OriginalMappings; };

			var wnd = new WPFWizardWindow("Diagnose Path Mapping Problems", new WPFWizardPageController[] { targetPage, mappingPage })
			{ MinWidth = 800, MinHeight = 400 };
			wnd.Controller.ShowBanner = false;
			wnd.Controller.WizardFinishing += (s, e) => { state.Commit(wrapper); };

			if (HostHelpers.ShowWindowDialog(wnd) == true)
				return state.FinalMapping;
			else
				return null;
		}

		private class ReverseState
		{
			public SourceDirMapping FinalMapping;
			public string LocalPath;
			public SuggestedPathMapping FinalRule;
			public ReverseState(SourceDirMapping mapping)
			{
				FinalMapping = mapping;
			}

			public void Commit(DebugSession wrapper)
			{
				// Unlike State.Commit, this has no reload shortcut and no breakpoint retry: the
				// rule is inserted and breakpoints are refreshed.
				FinalMapping.Directories.Insert(0, FinalRule.Complete());
				HostHelpers.AppServices.ProjectRegistry.RefreshBreakpoints(wrapper);
			}

		}
		public class FileEntry
		{
			/// <summary>
			/// TargetPath holds the debugger's file name for the breakpoint and Path holds its
			/// local location text; the file-path constructor leaves TargetPath null.
			/// </summary>
			public readonly string TargetPath;

			public string Path { get; }
			public int BreakpointCount { get; set; }
			public FileEntry(DebuggerSession.BreakpointManager.Breakpoint2 breakpoint)
			{
				Path = breakpoint.LocationText;
				TargetPath = breakpoint.Location.FileName;
			}

			public FileEntry(string specificLocalFile)
			{
				Path = specificLocalFile;
			}

			public override string ToString()
			{
				return Path;
			}
		}

		public class SuggestedPathMapping
		{
			public SuggestedPathMapping(string localPath, string targetPath)
			{
				LocalPath = localPath;
				TargetPath = targetPath;
			}

			public string LocalPath { get; }
			public string TargetPath { get; }

			public SourceDirMappingEntry Complete()
			{
				// Complete leaves Source unset, unlike ToSourceDirMappingEntry, which marks the
				// entry as made by the user.
				return new SourceDirMappingEntry { LocalDir = LocalPath, RemoteDir = TargetPath };
			}

			public override string ToString()
			{
				return LocalPath + " => " + TargetPath;
			}

			public SuggestedPathMapping[] ComputeGenericSuggestions()
			{
				var list = new List<SuggestedPathMapping>();

				var local = LocalPath;
				var target = TargetPath;

				// Each pass moves both paths up one level and records the pair. The walk stops at
				// an empty path, at a parent that is not shorter (which guards against looping
				// forever), at equal parents, since identical paths need no mapping, or at any
				// exception, keeping the pairs found so far. A target ending in ".." is trimmed
				// alone while local stays the same. Example: if the parents of C:\w\src\a.c and
				// /h/src/a.c are C:\w\src and /h/src, that pair is added first, then their
				// parents, and so on.
				while (!(local.IsNullOrEmpty() || target.IsNullOrEmpty()))
				{
					try
					{
						string parentLocal, parentTarget;
						if (target.EndsWith("/..") || target.EndsWith("\\.."))
						{
							parentTarget = PathHelper.TrimLastComponent(target);
							parentLocal = local;
							if (parentTarget.Length >= target.Length)
								break;
						}
						else
						{
							parentLocal = PathUtils.GetParentDirectoryPath(local);
							parentTarget = PathUtils.GetParentDirectoryPath(target);

							if (parentLocal.Length >= local.Length || parentTarget.Length >= target.Length)
								break;
						}

						if (string.IsNullOrEmpty(parentLocal) || string.IsNullOrEmpty(parentTarget))
							break;

						if (parentLocal == parentTarget)
							break;

						local = parentLocal;
						target = parentTarget;

						list.Add(new SuggestedPathMapping(local, target));
					}
					catch { break; }
				}
				// Null rather than an empty array is returned, so the page's AllMappings and
				// SelectedMapping become null and validation fails unless symbols were reloaded.
				if (list.Count == 0)
					return null;
				return list.ToArray();
			}

			public SourceDirMappingEntry ToSourceDirMappingEntry()
			{
				return new SourceDirMappingEntry
				{
					LocalDir = LocalPath,
					RemoteDir = TargetPath,
					Source = SourceDirMappingEntry.MappingSource.User
				};
			}
		}

		public static bool FixBreakpoints(DebuggerSession session, List<DebuggerSession.BreakpointManager.Breakpoint2> breakpointsToFix, Func<string, string> pathTransformationCallback)
		{
			// succcess counts breakpoints whose path was translated and whose move was attempted;
			// totalValid counts those that gained locations afterwards.
			var succcess = 0; var totalValid = 0;
			var pending = new List<DebuggerSession.BreakpointManager.Breakpoint2>();
			foreach (var bp in breakpointsToFix)
			{
				if (!bp.HasLocations)
				{
					if (bp.LocationText == null)
						continue;
					var newPath = pathTransformationCallback(bp.LocationText);
					if (newPath == null)
						continue;

					succcess++;
					try
					{
						// A move that throws is ignored but still counted in succcess. pending
						// collects breakpoints for a single change notification after the loop.
						session.Options.MoveBreakpoint(bp, newPath, pending);
						if (bp.HasLocations)
							totalValid++;
					}
					catch { }
				}
			}
			session.Options.NotifyBreakpointsChanged(pending, false);
			// Returns true when nothing was attempted or when at least one breakpoint resolved.
			// Example: two translated paths where neither resolves give counts of 2 and 0, so the
			// result is false.
			return succcess == 0 || totalValid > 0;
		}

	}

	
}
