/*
 * Provides a wizard page that repairs one source file whose breakpoints did not bind, by choosing
 * the path under which the debug symbols know that file. Initialize records the file, its expected
 * target path and the session. It then collects every symbol path with the same file name into
 * TargetFiles, and probes the target to fill ProblemSummary. The user either reloads symbols,
 * which may bind the breakpoints and remove the need to choose, or selects a target path.
 * Committing with Advance then resets the pending breakpoints through
 * PathRepairWizard.FixBreakpoints, mapping only this local path to the selection.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using Dravidor;
using MeldeTia.Tools;
using ZalmeZa.Commands;

namespace VisualGDB.WPF.Wizards.PathRepair
{
    /// <summary>
    /// Interaction logic for TargetFileSelectionPage.xaml
    /// </summary>
    internal partial class TargetFileSelectionPage : UserControl
    {
        public ControllerImpl Controller { get; }

        public TargetFileSelectionPage()
        {
            Controller = new ControllerImpl(this);
            this.InitializeComponent();
        }

        public class ControllerImpl : WPFWizardPageController
        {
            public ObservableCollection<string> TargetFiles { get; } = new ObservableCollection<string>();

            public ControllerImpl(UIElement control) : base(control, "Target Path")
            {
            }

            private string _LocalPath;

            public string LocalPath
            {
                get { return _LocalPath; }
                private set
                {
                    _LocalPath = value;
                    OnPropertyChanged(nameof(LocalPath));
                    OnPropertyChanged(nameof(FileListHeading));
                }
            }

            /// <summary>
            /// Uses the file name of LocalPath, e.g. C:\src\main.c gives main.c; the LocalPath
            /// setter raises this property too, so the heading follows it.
            /// </summary>
            public string FileListHeading => "The currently loaded debugging symbols mention the following files with the '" + PathHelper.GetFileName(LocalPath) + "' name:";

            private string _ExpectedTargetPath;

            public string ExpectedTargetPath
            {
                get { return _ExpectedTargetPath; }
                set
                {
                    _ExpectedTargetPath = value;
                    OnPropertyChanged(nameof(ExpectedTargetPath));
                }
            }

            private string _ProblemSummary;

            public string ProblemSummary
            {
                get { return _ProblemSummary; }
                set
                {
                    _ProblemSummary = value;
                    OnPropertyChanged(nameof(ProblemSummary));
                }
            }

            private List<DebuggerSession.BreakpointManager.Breakpoint2> _PendingBreakpoints;

            private DebuggerSession _Session;

            public void Initialize(PathRepairWizard.FileEntry file, DebuggerSession session, VisualGDBProjectHelpers.SourceDirMapping mapping, VariableManager varMgr, RemoteHostSettings gdbHost, List<DebuggerSession.BreakpointManager.Breakpoint2> breakpoints)
            {
                _PendingBreakpoints = breakpoints;
                LocalPath = file?.Path;
                // Runs after LocalPath is set because the mapping translates it. The file's own
                // TargetPath wins; otherwise the mapping result is used, and "(unknown)" when
                // there is no mapping or it returns null.
                ExpectedTargetPath = file?.TargetPath ?? (mapping?.LocalSourcePathToGDBSourcePath(LocalPath, varMgr, true) ?? "(unknown)");
                // Must be assigned before UpdateMatchingSources, which reads its FullPathMap.
                _Session = session;
                UpdateMatchingSources();
                // Reset so that a page initialized again requires a target path once more.
                SolvedByReloadingSymbols = false;

                bool fileExistsOnTarget = false;
                // Connection or lookup errors are swallowed and leave fileExistsOnTarget false, so
                // an unreachable host is reported as a missing file.
                try
                {
                    if (ExpectedTargetPath != null && RemoteHostSettings.IsValid(gdbHost))
                    using (var rh = HostHelpers.AppServices.HostConnectionFactory.OpenTarget(gdbHost, AccessFlags8.None, null))
                    {
                        fileExistsOnTarget = rh.PathExists(ExpectedTargetPath);
                    }
                }
                catch
                {
                }

                if (!fileExistsOnTarget)
                    ProblemSummary = "The target file does not exist on the target.";
                else
                {
                    ProblemSummary = "The target file exists on the target, but is not mentioned in the debug symbols.";
                }
            }

            public bool SolvedByReloadingSymbols { get; private set; }

            private string _SelectedFile;

            public string SelectedFile
            {
                get { return _SelectedFile; }
                set
                {
                    _SelectedFile = value;
                    OnPropertyChanged(nameof(SelectedFile));
                    RaiseInputsValidChangedEvent();
                }
            }

            /// <summary>
            /// Matches on file name alone with case-sensitive ==, so for C:\src\main.c both
            /// /a/main.c and /b/main.c match while /a/Main.c does not. A single match is
            /// preselected; otherwise SelectedFile stays null.
            /// </summary>
            private void UpdateMatchingSources()
            {
                TargetFiles.Clear();
                SelectedFile = null;
                var nameOnly = PathHelper.GetFileName(LocalPath);
                if (nameOnly == null)
                    return;
                foreach (var loc in _Session.FullPathMap)
                {
                    if (PathHelper.GetFileName(loc.Value) == nameOnly)
                        TargetFiles.Add(loc.Value);
                }

                if (TargetFiles.Count == 1)
                    SelectedFile = TargetFiles[0];
            }

            /// <summary>
            /// Returns early without a session or options, and shows a notice when the refresh
            /// reports no changed breakpoints. If a refreshed breakpoint now has locations at
            /// LocalPath, the page marks itself solved, revalidates and asks to advance. Otherwise
            /// it rebuilds the candidates from the reloaded symbols and says the file is still
            /// unavailable.
            /// </summary>
            public void ReloadSymbols()
            {
                if (_Session?.Options == null)
                    return;

                List<DebuggerSession.BreakpointManager.Breakpoint2> updatedBreakpoints;
                _Session.Options.RefreshBreakpoints(out updatedBreakpoints);
                if (updatedBreakpoints.IsNullOrEmpty())
                {
                    MessageDialogs.ShowInfo("Symbols reloaded. No breakpoint changes detected.", new object[0]);
                    return;
                }

                foreach (var bp in updatedBreakpoints)
                {
                    if (bp.HasLocations && bp.LocationText == LocalPath)
                    {
                        SolvedByReloadingSymbols = true;
                        RaiseInputsValidChangedEvent();
                        RequestNextOrFinish();
                        break;
                    }
                }

                if (!SolvedByReloadingSymbols)
                {
                    UpdateMatchingSources();
                    MessageDialogs.ShowInfo("Symbols reloaded. " + SizeFormatter.FormatCount(updatedBreakpoints.Count, "breakpoint", false) + " were updated, however " + LocalPath + " is still unavailable.", new object[0]);
                }
            }

            private string _NoSubstitutesWarning;

            public string NoSubstitutesWarning
            {
                get { return _NoSubstitutesWarning; }
                set
                {
                    _NoSubstitutesWarning = value;
                    OnPropertyChanged(nameof(NoSubstitutesWarning));
                }
            }

            public void HandleDoubleClick()
            {
                RequestNextOrFinish();
            }

            public override void CommitPage(PageBase.CommitMode commitMode)
            {
                // Breakpoints are rewritten only on an Advance that reloading has not already
                // solved; other commit modes go straight to the base.
                if (commitMode == PageBase.CommitMode.Advance && !SolvedByReloadingSymbols)
                {
                    // The stop lease is held for the whole rewrite, including the checks that
                    // throw.
                    using (_Session.RequestStopLease(false))
                    {
                        if (LocalPath == null)
                            throw new Exception("Missing local path");
                        if (SelectedFile == null)
                            throw new Exception("Missing target path");


                        // The callback returns SelectedFile for a path equal to LocalPath,
                        // ignoring case, and null for any other path; a false result becomes an
                        // exception that stops the commit.
                        if (!PathRepairWizard.FixBreakpoints(_Session, _PendingBreakpoints, f => StringComparer.InvariantCultureIgnoreCase.Compare(f, LocalPath) != 0 ? null : SelectedFile))
                            throw new Exception("Failed to set a breakpoint using the updated path. Please review the GDB Session log for more details.");
                    }
                }

                base.CommitPage(commitMode);
            }

            /// <summary>
            /// Once reloading has solved the problem, no selection is needed. Choosing the path
            /// already in ExpectedTargetPath is rejected because it would leave the mapping as it
            /// is.
            /// </summary>
            public override string CheckInputsAndReturnErrorIfAny()
            {
                if (SolvedByReloadingSymbols)
                    return null;
                if (SelectedFile == null)
                    return "Please select a target path to use for " + LocalPath;
                if (SelectedFile == ExpectedTargetPath)
                    return "The selected path already matches the current path mappings.";
                return base.CheckInputsAndReturnErrorIfAny();
            }
        }

        private void ReloadSymbols_Click(object sender, RoutedEventArgs e)
        {
            // Exceptions from reloading are shown in a dialog instead of escaping the click
            // handler.
            try
            {
                Controller.ReloadSymbols();
            }
            catch (Exception ex)
            {
                MessageDialogs.HandleException(ex);
            }
        }

        private void ShowSymbolHelp_Click(object sender, RoutedEventArgs e)
        {
            HelpLauncher.OpenHelp(HelpLauncher.HelpTopic.SymbolLoadingSettings);
        }

        private void ListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            Controller.HandleDoubleClick();
        }
    }
}
