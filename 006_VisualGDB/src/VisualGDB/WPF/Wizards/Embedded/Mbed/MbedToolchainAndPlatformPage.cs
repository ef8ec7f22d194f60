/*
 * Implements the wizard page where the user picks a toolchain and a target for an mbed project.
 * The control creates a controller that is also its binding context. That controller wraps a
 * toolchain-selection controller, created on first activation or on rescan, and listens to its
 * property changes to refresh the page's validity and a warning flag. Validation requires both a
 * toolchain and a target. Advancing the wizard saves the toolchain choice to the registry.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using BSPEngine;
using VisualGDB.Backend;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.WPF.Wizards;

namespace VisualGDB.WPF.Wizards.Embedded.Mbed
{
    /// <summary>
    /// Interaction logic for MbedToolchainAndPlatformPage.xaml
    /// </summary>
    internal partial class MbedToolchainAndPlatformPage : UserControl
    {
        public MbedToolchainAndPlatformPage()
        {
            InitializeComponent();
            // One object serves both as the XAML binding source and as the target of the event
            // handlers below.
            DataContext = Controller = new ControllerImpl(this);
        }

        public ControllerImpl Controller { get; }

        public class ControllerImpl : WPFWizardPageController
        {
            bool _ShowToolchainWarning;
            public bool ShowToolchainWarning
            {
                get => _ShowToolchainWarning;
                set { _ShowToolchainWarning = value; OnPropertyChanged("ShowToolchainWarning"); }
            }

            string _Filter;
            public string Filter
            {
                get => _Filter;
                set { _Filter = value; OnPropertyChanged("Filter"); }
            }

            string _ProjectDirectory;
            public string BaseDirectory
            {
                get => _ProjectDirectory;
                set { _ProjectDirectory = value; OnPropertyChanged("BaseDirectory"); }
            }

            string _SelectedTarget;
            public string SelectedTarget
            {
                get => _SelectedTarget;
                // Changing the target can change whether the page is valid, so the wizard is told
                // to recheck its inputs.
                set { _SelectedTarget = value; OnPropertyChanged("SelectedTarget"); RaiseInputsValidChangedEvent(); }
            }

            AdvancedToolchainSelectionControl.Controller _ToolchainController;
            public AdvancedToolchainSelectionControl.Controller ToolchainController
            {
                get => _ToolchainController;
                set
                {
                    _ToolchainController = value;
                    if (value != null)
                        value.PropertyChanged += ToolchainController_PropertyChanged;
                    OnPropertyChanged("ToolchainController");
                    // Calling the handler directly brings the warning and the page validity in
                    // line with the new controller's current selection, because the handler
                    // ignores its arguments.
                    ToolchainController_PropertyChanged(null, null);
                }
            }

            public ControllerImpl(UIElement control) : base(control, "Toolchain")
            {
            }

            public override void PreparePage(PageBase.ActivationMode activationMode)
            {
                base.PreparePage(activationMode);
                // Toolchains are scanned only on a real activation when none have been loaded yet,
                // so returning to the page keeps the earlier list and selection.
                if ((activationMode == PageBase.ActivationMode.Activate) && (ToolchainController == null))
                    RescanToolchains();
            }

            public override void CommitPage(PageBase.CommitMode commitMode)
            {
                base.CommitPage(commitMode);

                // Only advancing saves the selection, and other commit modes leave the registry
                // unchanged.
                if(commitMode == PageBase.CommitMode.Advance)
                    ToolchainController?.SaveToRegistry();
            }

            public override string CheckInputsAndReturnErrorIfAny()
            {
                // Toolchain is null both when nothing is selected and when the selection is not a
                // managed toolchain with a BSP toolchain, so both cases produce the same message.
                if (Toolchain == null)
                    return "Please select a toolchain";
                if (SelectedTarget == null)
                    return "Please select a valid target";
                return base.CheckInputsAndReturnErrorIfAny();
            }

            private void ToolchainController_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
            {
                RaiseInputsValidChangedEvent();

                // The warning checks one level deeper than validation. For example, a managed
                // toolchain whose BSPToolchain is set but whose inner Toolchain is null passes
                // validation but still shows the warning. A non-managed selection fails validation
                // and shows it.
                var t = (ToolchainController.SelectedToolchain as ManagedToolchain)?.BSPToolchain?.Toolchain;
                if (t == null)
                    ShowToolchainWarning = true;
                else
                    ShowToolchainWarning = false;
            }

            public LoadedToolchain Toolchain => (ToolchainController?.SelectedToolchain as ManagedToolchain)?.BSPToolchain;
            public ManagedToolchain ManagedToolchain => ToolchainController?.SelectedToolchain as ManagedToolchain;
            internal void RequestNextPage() => RequestNextOrFinish();

            /// <summary>
            /// Builds a new selection controller for an embedded target with no remote host, using
            /// the default settings and the "mbed" key. Assigning it through the property
            /// subscribes to its changes and refreshes the page validity.
            /// </summary>
            internal void RescanToolchains() => ToolchainController = new AdvancedToolchainSelectionControl.Controller(new BuildTarget(ToolchainType.Embedded, (ZalmeZa.Commands.RemoteHostSettings)null), DefaultSettings.Instance, "mbed");
        }

        private void MbedToolchain_Click(object sender, RoutedEventArgs e)
        {
            HelpLauncher.OpenHelp(HelpLauncher.HelpTopic.MbedToolchainHelp);
        }

        private void MbedTargetSelector_ItemDoubleClick(object sender, EventArgs e)
        {
            // Double-clicking a target works like pressing Next or Finish.
            Controller.RequestNextPage();
        }

        private void RescanToolchains_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The BSP manager is prepared before the rescan. A failure in either step is
                // logged instead of thrown, and the previous toolchain controller stays in place
                // because the assignment never happens.
                HostHelpers.BspManager.PrepareOperation();
                Controller.RescanToolchains();
                ErrorReporter.LogInfo("Successfully updated the toolchain list.");
            }
            catch(Exception ex)
            {
                ErrorReporter.LogException(ex);
            }
        }
    }
}
