/*
 * Shows which of the tools Git, Python 3 and CMake that a wizard page needs cannot be found, and
 * offers buttons to install or locate them. Setting the Tools flags makes the controller rebuild
 * its list of checks and let FilterToolChecks subscribers edit that list. It then reruns every
 * check. Checks whose tool is missing become VisibleChecks, and the message of the first one is
 * written back to the ErrorMessage property. Running an action from a button reruns the checks
 * afterwards, so a tool that has been found drops out of the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Dravidor;
using MeldeTia.Tools;
using VelmeNex.WPF.Basics;

namespace VisualGDB.WPF.Wizards.Controls
{
    /// <summary>
    /// Interaction logic for CommonToolLocatorControl.xaml
    /// </summary>
    public partial class CommonToolLocatorControl : UserControl
    {
        /// <summary>
        /// Defaults to CommonTools.None, so no checks exist until another value is set and
        /// OnPropertyChanged sees the change.
        /// </summary>
        public static readonly DependencyProperty ToolsProperty = DependencyProperty.Register(
            nameof(Tools), typeof(CommonTools), typeof(CommonToolLocatorControl),
            new PropertyMetadata(CommonTools.None));

        /// <summary>
        /// Two-way by default, so the bound source receives each message the controller pushes
        /// through Controller_ErrorChanged.
        /// </summary>
        public static readonly DependencyProperty ErrorMessageProperty = DependencyProperty.Register(
            nameof(ErrorMessage), typeof(string), typeof(CommonToolLocatorControl), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault)
        );

        public CommonToolLocatorControl()
        {
            // The controller exists before InitializeComponent runs, so anything the XAML reads
            // from Controller during loading is non-null.
            Controller = new ControllerImpl();
            InitializeComponent();
            Controller.ErrorChanged += Controller_ErrorChanged;
        }

        private void Controller_ErrorChanged(string error)
        {
            // Receives the first missing tool's message, or null once every tool is found, which
            // clears the error.
            BindingTarget.SetValueOrBind(this, ErrorMessageProperty, error, SetValueOptions.Current);
        }

        public ControllerImpl Controller { get; }

        public CommonTools Tools
        {
            get { return (CommonTools) GetValue(ToolsProperty); }
            set { SetValue(ToolsProperty, value); }
        }

        public string ErrorMessage
        {
            get { return (string) GetValue(ErrorMessageProperty); }
            set { SetValue(ErrorMessageProperty, value); }
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == ToolsProperty)
            {
                var tools = e.NewValue;
                // The type test guards the unboxing cast; only Tools changes reach the controller.
                if (tools is CommonTools)
                {
                    var ct = (CommonTools) tools;
                    Controller.UpdateTools(ct);
                }
            }
        }

        /// <summary>
        /// Subscriptions are forwarded to the controller, so handlers attached to the control run
        /// inside UpdateTools before the checks are rerun.
        /// </summary>
        public event EventHandler<FilterToolChecksEventArgs> FilterToolChecks
        {
            add { Controller.FilterToolChecks += value; }
            remove { Controller.FilterToolChecks -= value; }
        }

        public class ControllerImpl : NotifyPropertyChangedImpl
        {
            private ICommonToolCheck[] _VisibleChecks;

            public ICommonToolCheck[] VisibleChecks
            {
                get { return _VisibleChecks; }
                private set
                {
                    _VisibleChecks = value;
                    OnPropertyChanged(nameof(VisibleChecks));
                }
            }

            /// <summary>
            /// Holds every check for the current flags, whether its tool is missing or not;
            /// VisibleChecks is the filtered subset.
            /// </summary>
            private List<ICommonToolCheck> _Checks = new List<ICommonToolCheck>();

            /// <summary>
            /// Rebuilds the list in Git, Python, CMake order, e.g. Git|CMake yields two checks.
            /// Subscribers receive this live list, so whatever they add or remove is what
            /// RerunChecks then filters.
            /// </summary>
            internal void UpdateTools(CommonTools tools)
            {
                _Checks.Clear();
                if ((tools & CommonTools.Git) != 0)
                    _Checks.Add(new GitCheck());
                if ((tools & CommonTools.Python3) != 0)
                    _Checks.Add(new PythonCheck());

                if((tools & CommonTools.CMake) != 0)
                    _Checks.Add(new CMakeCheck());

                FilterToolChecks?.Invoke(this, new FilterToolChecksEventArgs { Checks = _Checks });
                RerunChecks();
            }

            public event Action<string> ErrorChanged;

            /// <summary>
            /// Keeps only the checks whose tool is missing. A check that throws is logged and
            /// treated as not missing, so it stays out of the visible list. ErrorChanged then
            /// receives the first remaining message, or null when none remain.
            /// </summary>
            public void RerunChecks()
            {
                VisibleChecks = _Checks.ArrayWhere(c =>
                {
                    try
                    {
                        return c.IsToolMissing();
                    }
                    catch (Exception ex)
                    {
                        Logger.Logger6.LogException(ex, "failed to check " + c);
                        return false;
                    }
                });

                ErrorChanged?.Invoke(VisibleChecks?.FirstOrDefault()?.Message);

            }

            private class GitCheck : ICommonToolCheck
            {
                public string Message
                {
                    get { return "Could not find the git executable."; }
                }

                public bool IsToolMissing()
                {
                    // Uses the lookup mode that returns null instead of prompting; the Locate
                    // action calls the same lookup in its interactive mode.
                    return GitProgressReporter.FindGitExecutable(GitProgressReporter.MissingGitBehavior.ReturnNull) == null;
                }

                public CommonToolAction[] Actions { get; } = new CommonToolAction[]
                {
                    new CommonToolAction("Locate...", ()=>GitProgressReporter.FindGitExecutable(GitProgressReporter.MissingGitBehavior.Locate))
                };
            }

            private class PythonCheck : ICommonToolCheck
            {
                public string Message
                {
                    get { return "Could not find the Python executable."; }
                }

                public bool IsToolMissing()
                {
                    return PythonEnvironments.GetConfiguredPython() == null;
                }

                public CommonToolAction[] Actions { get; } = new CommonToolAction[]
                {
                    new CommonToolAction("Get Python 3...", ()=>PythonEnvironments.InstallPython(PackageDownloader.AuxiliaryPackageType.python3)),
                    new CommonToolAction("Locate...", ()=>PythonEnvironments.LocatePython())
                };
            }

            private class CMakeCheck : ICommonToolCheck
            {
                public string Message {
                    get { return "Could not find CMake executable."; }
                }

                public bool IsToolMissing()
                {
                    // A null or empty tool path counts as missing; the install action requests the
                    // same tool with InstallIfMissing.
                    return string.IsNullOrEmpty(AppDirectories.GetToolPath(AppDirectories.BuildTypeFlag.Default, AppDirectories.ArduinoToolIds.LocateOnly));
                }

                public CommonToolAction[] Actions { get; } = new CommonToolAction[]
                {
                    new CommonToolAction("Install CMake...", ()=> AppDirectories.GetToolPath(AppDirectories.BuildTypeFlag.Default, AppDirectories.ArduinoToolIds.InstallIfMissing)),
                    new CommonToolAction("Locate...", ()=>
                    {
                        var ofd = new Microsoft.Win32.OpenFileDialog() { Title = "Locate CMake", Filter = "CMake|cmake.exe" };
                        // Cancelling throws OperationCanceledException, which reaches
                        // MessageDialogs.HandleException in RunAction and skips both the settings
                        // write and the recheck.
                        if (ofd.ShowDialog() != true)
                            throw new OperationCanceledException();
                        // The chosen path is stored in the settings and saved before RunAction
                        // reruns the checks.
                        HostHelpers.AppServices.AppSettings.Common.Tools.CMakeLocation = ofd.FileName;
                        HostHelpers.AppServices.AppSettings.Save();
                    })
                };
            }

            public event EventHandler<FilterToolChecksEventArgs> FilterToolChecks;

            /// <summary>
            /// A null action or handler still leads to a recheck. Any exception from the handler is
            /// passed to MessageDialogs.HandleException, and the checks are then not rerun.
            /// </summary>
            public void RunAction(CommonToolAction action)
            {
                try
                {
                    action?.Handler?.Invoke();
                    RerunChecks();
                }
                catch (Exception ex)
                {
                    MessageDialogs.HandleException(ex);
                }
            }
        }

        private void RunAction_Click(object sender, RoutedEventArgs e)
        {
            // The clicked element's DataContext is expected to be its CommonToolAction; any other
            // context becomes null.
            Controller.RunAction((e.OriginalSource as FrameworkElement)?.DataContext as CommonToolAction);
        }
    }

    public class FilterToolChecksEventArgs : EventArgs
    {
        /// <summary>
        /// UpdateTools hands over the controller's own list, not a copy, so edits made by handlers
        /// persist.
        /// </summary>
        public List<ICommonToolCheck> Checks;
    }

    /// <summary>
    /// Pairs a button caption with the handler that RunAction invokes.
    /// </summary>
    public class CommonToolAction
    {
        public readonly Action Handler;
        public string Name { get; set; }

        public CommonToolAction(string name, Action handler)
        {
            Name = name;
            Handler = handler;
        }
    }
}
