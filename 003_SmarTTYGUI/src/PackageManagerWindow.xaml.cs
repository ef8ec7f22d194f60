/*
 * Lets the user pick packages on a remote Linux session to install or remove, and turns that
 * choice into one shell command. The window sets a ControllerImpl as its DataContext. The
 * controller's worker thread probes the host with each known client, keeps the best one, loads all
 * packages and then asks the UI thread to fill FilteredPackages. Changes to Filter and TypeFilter
 * rebuild that list, and the checkbox and Space handlers refresh InstallText. On OK the window
 * stores BuildCommandLine's result in CommandLine and closes with DialogResult true, so callers
 * read CommandLine after ShowDialog returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.ComponentModel;
using System.Collections.ObjectModel;
using VisualTTY;
using System.Threading;

namespace SmarTTY.GUI
{
    /// <summary>
    /// Interaction logic for PackageManagerWindow.xaml
    /// </summary>
    public partial class PackageManagerWindow : Window
    {
        internal ResourceDictionary _ThemeDictionary;

        public PackageManagerWindow(Backend.SessionWrapper session)
        {
            InitializeComponent();
            // The controller's constructor starts the background query right away, so the bindings
            // see a progress message from the moment the window appears.
            this.DataContext = new ControllerImpl(this, session);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult ends ShowDialog; on this path CommandLine stays null.
            this.DialogResult = false;
        }

        public string CommandLine { get; private set; }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // If DataContext is not a ControllerImpl, CommandLine is left null but the dialog
            // still reports success.
            this.CommandLine = (this.DataContext as ControllerImpl)?.BuildCommandLine();
            this.DialogResult = true;
        }

        /// <summary>
        /// Only the InstallText summary is refreshed here; it recounts the Action of every package
        /// on each change.
        /// </summary>
        private void CheckBox_CheckChanged(object sender, RoutedEventArgs e)
        {
            (DataContext as ControllerImpl)?.OnChecked();
        }

        private void ListView_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Space toggles every selected row at once, so a multi-selection flips in one key
            // press.
            if (e.Key == Key.Space)
            {
                foreach (LinuxPackageInfo info in (sender as ListView).SelectedItems.OfType<LinuxPackageInfo>())
                    info.ToggleSelection();

                // Marking the event handled keeps the ListView from also acting on the Space key.
                e.Handled = true;
            }
        }

        public class ControllerImpl : INotifyPropertyChanged
        {
            private PackageManagerWindow _Window;
            private Backend.SessionWrapper _Session;
            private string _ProgressText;
            /// <summary>
            /// Chosen on the worker thread before the package list is loaded; BuildCommandLine
            /// depends on it being set.
            /// </summary>
            private ILinuxPackageManagerClient _Client;
            /// <summary>
            /// Null until the worker thread finishes the query; InstallText and ApplyFilter treat
            /// null as an empty list.
            /// </summary>
            private LinuxPackageInfo[] _AllPackages;
            private string _Filter;
            private PackageTypeFilter _TypeFilter;

            public void OnChecked()
            {
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.InstallText)));
            }

            /// <summary>
            /// Counts actions over all packages, not just the filtered ones. For example, 1 install
            /// and 3 removals give "Install 1 package, remove 3 packages".
            /// </summary>
            public string InstallText
            {
                get
                {
                    int installs = 0, removals = 0;
                    if (_AllPackages != null)
                    {
                        foreach (LinuxPackageInfo info in _AllPackages)
                        {
                            if (info.Action == LinuxPackageInfo.PackageAction.Install)
                                ++installs;
                            else if (info.Action == LinuxPackageInfo.PackageAction.Remove)
                                ++removals;
                        }
                    }

                    List<string> parts = new List<string>();
                    if (installs > 0)
                        parts.Add($"install {installs} package" + (installs == 1 ? "" : "s"));
                    if (removals > 0)
                        parts.Add($"remove {removals} package" + (removals == 1 ? "" : "s"));

                    string result = String.Join(", ", parts);
                    // With nothing to install or remove, null is returned instead of an empty
                    // string.
                    if (result.Length == 0)
                        return null;
                    result = Char.ToUpper(result[0]) + result.Substring(1);
                    return result;
                }
            }

            /// <summary>
            /// Order matters when scores tie: OrderBy is stable, so with equal probe scores the
            /// earlier client wins.
            /// </summary>
            private ILinuxPackageManagerClient[] _Clients = new ILinuxPackageManagerClient[]
            {
                new RF2LinuxPackageManager(),
                new KVLinuxPackageManager()
            };

            public ObservableCollection<LinuxPackageInfo> FilteredPackages { get; } = new ObservableCollection<LinuxPackageInfo>();
            public PackageCommitOptions Options { get; } = new PackageCommitOptions();

            public ControllerImpl(PackageManagerWindow packageManagerWindow, Backend.SessionWrapper session)
            {
                this._Window = packageManagerWindow;
                this._Session = session;
                // Set before the thread starts, so the first status is already in place when the
                // worker begins.
                this.ProgressText = "Detecting package manager...";

                // Probing and querying run off the UI thread so the window stays responsive.
                Thread thread = new Thread(new ThreadStart(this.ParseThreadBody));
                thread.Start();
            }

            public event PropertyChangedEventHandler PropertyChanged;

            public string ProgressText
            {
                get => _ProgressText;
                set
                {
                    _ProgressText = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.ProgressText)));
                }
            }

            public string Filter
            {
                get => _Filter;
                set
                {
                    _Filter = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.Filter)));
                    // The visible list is rebuilt on every change to the text.
                    ApplyFilter();
                }
            }

            private void ParseThreadBody()
            {
                try
                {
                    // Each client is probed, and a probe that throws counts as -1. Sorting by the
                    // negated score puts the highest first: scores 0 and 3 pick the second client.
                    var best = _Clients.Select(c =>
                    {
                        int probeResult = -1;
                        try
                        {
                            probeResult = c.Probe(_Session);
                        } catch { }
                        return new { client = c, probeResult = probeResult };
                    }).OrderBy(t => -t.probeResult).First();

                    // A best score of zero or below means no client recognised the host; the throw
                    // lands in the catch below, which shows the error and closes the window.
                    if (best.probeResult <= 0)
                        throw new Exception("Could not detect the package manager on the remote host");
                    this._Client = best.client;

                    this.ProgressText = "Querying package list...";
                    this._AllPackages = this._Client.QueryAllPackages(_Session, false);
                    if (this._AllPackages == null)
                        throw new Exception("Failed to query package list");
                    // Installed packages start checked and ToBeInstalled ones start unchecked;
                    // packages in other states keep whatever IsChecked they already had.
                    foreach (var p in this._AllPackages)
                    {
                        if (p.State == LinuxPackageInfo.PackageState.Installed)
                            p.IsChecked = true;
                        else if (p.State == LinuxPackageInfo.PackageState.ToBeInstalled)
                            p.IsChecked = false;
                    }

                    // Clearing the progress text marks the load as finished.
                    this.ProgressText = null;

                    // FilteredPackages is an ObservableCollection bound to the UI, so it is filled
                    // on the dispatcher thread.
                    _Window.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        ApplyFilter();
                    }));
                }
                catch (Exception ex)
                {
                    // Both the error box and closing the window must happen on the UI thread.
                    _Window.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        MessageBoxes.Exception(ex);
                        _Window.Close();
                    }));
                }

            }

            public PackageTypeFilter TypeFilter
            {
                get => _TypeFilter;
                set
                {
                    _TypeFilter = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.TypeFilter)));
                    ApplyFilter();
                }
            }

            /// <summary>
            /// Rebuilds the list from scratch on each call: a state check first, then a name match.
            /// </summary>
            private void ApplyFilter()
            {
                FilteredPackages.Clear();

                var filter = _Filter;
                System.Text.RegularExpressions.Regex filterRegex = null;
                // The text is treated as a regex only if it contains $, *, ^ or ".". So "^lib" is
                // an anchored, case-insensitive pattern, while "ssl" is a plain substring search.
                // An invalid pattern such as "*foo" throws here and leaves filterRegex null, so
                // the raw text is then matched as a substring.
                if (filter != null && filter.IndexOfAny(new char[] { '$', '*', '^', '.' }) != -1)
                {
                    try
                    {
                        filterRegex = new System.Text.RegularExpressions.Regex(filter, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    } catch { } // ignore invalid regular expressions
                }

                // Before the query completes, this yields an empty list.
                foreach (var package in _AllPackages ?? new LinuxPackageInfo[0])
                {
                    string name = package.Name;
                    // Packages without a name are never shown.
                    if (name == null)
                        continue;

                    // Installed and Updates keep only packages in the matching state; any other
                    // filter value drops nothing here.
                    switch (_TypeFilter)
                    {
                        case PackageTypeFilter.Installed:
                            if (package.State != LinuxPackageInfo.PackageState.Installed)
                                continue;
                            break;

                        case PackageTypeFilter.Updates:
                            if (package.State != LinuxPackageInfo.PackageState.Upgradeable)
                                continue;
                            break;
                    }

                    if (!String.IsNullOrEmpty(_Filter))
                    {
                        if (filterRegex != null)
                        {
                            if (!filterRegex.IsMatch(name))
                                continue;
                        }
                        else
                        {
                            if (name.IndexOf(_Filter, StringComparison.InvariantCultureIgnoreCase) == -1)
                                continue;
                        }
                    }

                    FilteredPackages.Add(package);
                }
            }

            /// <summary>
            /// Works from each package's Action across the full list, ignoring the current filter.
            /// It needs _AllPackages and _Client, which the worker thread sets.
            /// </summary>
            public string BuildCommandLine()
            {
                var commands = new List<string>();
                var toInstall = _AllPackages.Where(p => p.Action == LinuxPackageInfo.PackageAction.Install).ToArray();
                var toRemove = _AllPackages.Where(p => p.Action == LinuxPackageInfo.PackageAction.Remove).ToArray();

                if (toInstall.Length != 0)
                    commands.Add(_Client.GetCommandLineForPackageOperation(toInstall, LinuxPackageInfo.PackageAction.Install, Options));
                if (toRemove.Length != 0)
                    commands.Add(_Client.GetCommandLineForPackageOperation(toRemove, LinuxPackageInfo.PackageAction.Remove, Options));
                // Joining with && makes the removal run only if the install command succeeds;
                // empty command strings from the client are dropped.
                string commandLine = String.Join("&&", commands.Where(s => !String.IsNullOrEmpty(s)).ToArray());
                // Backslashes are escaped first so the backslashes added before quotes, $ and
                // backticks are not doubled. These are the characters still special inside shell
                // double quotes; for example, echo "$HOME" becomes echo \"\$HOME\".
                string escapedCommandLine = commandLine.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("$", "\\$").Replace("`", "\\`");

                // The whole chain runs in one su -c under sudo, so a single elevation covers both
                // operations.
                return $"sudo su -c \"{escapedCommandLine}\"";
            }
        }
    }
}
