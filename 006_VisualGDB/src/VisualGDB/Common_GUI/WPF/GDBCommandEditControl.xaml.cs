/*
 * Edits a debugger launch configuration in a WPF control by mirroring a launch-parameters object
 * into a nested controller of bindable fields, then rebuilding a fresh object from those fields
 * after every change. Changes to Parameters or to the project-context provider flow from the
 * control into the controller. Each controller property notification rebuilds the parameters and
 * raises ParametersChanged, and the control writes the result back to its Parameters property. The
 * control's _UpdateInProgress counter stops that round trip from echoing. The controller's shared
 * reentrancy guard stops the debugger command, environment, host and custom action from
 * propagating into each other in a loop.
 */
using VelmeNex.WPF.Basics;
using VelmeNex.WPF.FilesAndLists;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using MeldeTia.Tools;
using ZalmeZa.Commands;
using VisualGDB.Wizard.Toolchains;
using VisualGDBProjectHelpers;

namespace VisualGDB.Common_GUI.WPF
{
    /// <summary>
    /// Interaction logic for GDBCommandEditControl.xaml
    /// </summary>
    internal partial class GDBCommandEditControl : UserControl
    {
        public GDBCommandEditControl()
        {
            Controller = new ControllerImpl(this.Dispatcher);
            // The controller's own constructor has already rebuilt once before this subscription
            // exists, so that initial result never reaches this control.
            Controller.ParametersChanged += Controller_ParametersChanged;
            InitializeComponent();

            // SetResourceReference ties the provider property to a resource key, so the property
            // changes, and OnPropertyChanged reacts, whenever that resource is defined or replaced
            // in the resource tree.
            this.SetResourceReference(ProjectContextProviderProperty, "DravidorProjectContextProvider");
        }

        /// <summary>
        /// A nesting counter raised around every push in either direction. A value coming from the
        /// controller is not fed back into it, and a value coming from the property system is not
        /// written back to Parameters.
        /// </summary>
        int _UpdateInProgress;
        /// <summary>
        /// Holds the last parameters seen from either side, so a later project-context change can
        /// re-apply them under the new context.
        /// </summary>
        GDBLaunchParameters _LastKnownParameters;

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            // Any Parameters change made by Controller_ParametersChanged lands here while the
            // counter is raised and is dropped, so the controller is not reloaded from its own
            // output.
            if (_UpdateInProgress > 0)
                return;
            try
            {
                _UpdateInProgress++;
                if (e.Property == ProjectContextProviderProperty)
                {
                    ProjectContext4 context = null;
                    // The context stays null unless the new value is an IProjectContextSource
                    // whose CanCreateProjectContext is true.
                    if (e.NewValue is IProjectContextSource provider)
                        if (provider.CanCreateProjectContext)
                            context = provider.GetMostRecentProjectContext();

                    if (context != null)
                        RemoteFSAccessor.RegisterFSAccessor(Resources, context.DefaultRemoteHost, null);

                    // Passing _LastKnownParameters reloads them after the controller recomputes
                    // binary types, deployment and host editability. A host override stored in the
                    // parameters is therefore honoured only once an embedded-project context is
                    // present.
                    Controller.SetProjectContext(context, _LastKnownParameters);
                    // Runs even when there is no context, in which case the host passed is null.
                    RemoteFSAccessor.RegisterFSAccessor(Resources, context?.AlternateRemoteHost, "DeploymentHost");
                }
                else if (e.Property == ParametersProperty)
                {
                    // A value of any other type becomes null here, and SetParameters turns that
                    // into a default new-instance configuration.
                    _LastKnownParameters = e.NewValue as GDBLaunchParameters;
                    Controller.SetParameters(_LastKnownParameters);
                }
            }
            finally
            {
                _UpdateInProgress--;
            }
        }

        public GDBLaunchParameters Parameters
        {
            get { return (GDBLaunchParameters)GetValue(ParametersProperty); }
            set { SetValue(ParametersProperty, value); }
        }

        public static readonly DependencyProperty ParametersProperty =
            DependencyProperty.Register("Parameters", typeof(GDBLaunchParameters), typeof(GDBCommandEditControl));

        public static readonly DependencyProperty ProjectContextProviderProperty =
            DependencyProperty.Register("ProjectContextProvider", typeof(IProjectContextSource), typeof(GDBCommandEditControl));

        public ControllerImpl Controller { get; }

        /// <summary>
        /// Dropped while this control is pushing into the controller, because the rebuild it
        /// triggers is only an echo. Also dropped before the control is loaded, so rebuilds during
        /// construction and markup loading do not overwrite Parameters.
        /// </summary>
        private void Controller_ParametersChanged(GDBLaunchParameters obj)
        {
            if (_UpdateInProgress > 0)
                return;
            if (!IsLoaded)
                return;
            try
            {
                _UpdateInProgress++;
                _LastKnownParameters = obj;
                BindingTarget.SetValueOrBind(this, ParametersProperty, obj, SetValueOptions.Current);
            }
            finally
            {
                _UpdateInProgress--;
            }
        }

        /// <summary>
        /// The accessor is passed by reference so the controller can replace it, or null it, when a
        /// custom debugger runs on another host.
        /// </summary>
        private void FileSelector_FilterRemoteFSAccessor(object sender, FilterRemoteFSAccessorArgs e)
        {
            Controller.FilterRemoteFSAccessor(ref e.Accessor);
        }

        private void GDBServerSetup_Click(object sender, RoutedEventArgs e)
        {
            // The rebuilt parameters after editing reach Parameters through ParametersChanged
            // rather than being returned here.
            Controller.EditStubSettings();
        }

        /// <summary>
        /// Keeps one bindable field per launch setting for every launch mode at once, so switching
        /// modes does not lose values. Every notification through OnPropertyChanged rebuilds a
        /// complete parameters object. View-only state such as the offered binary types uses
        /// OnNonPropertyChanged instead.
        /// </summary>
        public class ControllerImpl : NotifyPropertyChangedImpl
        {
            /// <summary>
            /// Used to defer the host-change adjustments in UpdateDebuggerSettingsWhenChangingHost
            /// until the current change has finished.
            /// </summary>
            private readonly Dispatcher _Dispatcher;

            public ControllerImpl(Dispatcher dispatcher)
            {
                WorkingDirectory = new GatedTextValue("$(BuildDir)");
                // The gated text values report changes under the controller's own property names,
                // so edits to them also trigger a rebuild.
                WorkingDirectory.PropertyChanged += (s, e) => OnPropertyChanged(nameof(WorkingDirectory));
                CustomGDBServerPath = new GatedTextValue("");
                CustomGDBServerPath.PropertyChanged += (s, e) => OnPropertyChanged(nameof(CustomGDBServerPath));
                ExtraDeploymentSource = new GatedTextValue("$(ProjectDir)");
                ExtraDeploymentSource.PropertyChanged += (s, e) => OnPropertyChanged(nameof(ExtraDeploymentSource));
                _Dispatcher = dispatcher;
                // Starts with no context: only Custom is offered, deployment is assumed, the host
                // is editable, and a default new-instance configuration is loaded.
                SetProjectContext(null, null);
            }

            public event Action<GDBLaunchParameters> ParametersChanged;

            ToolchainDefinition _Toolchain;
            ProjectContext4 _Context;
            /// <summary>
            /// Only carried from new-instance parameters back into rebuilt ones; nothing here edits
            /// it.
            /// </summary>
            string _RemoteExeOverride;
            /// <summary>
            /// Stub server settings shared by the stub and custom modes; EditStubSettings may
            /// replace it.
            /// </summary>
            CommonGDBServerSettings _StubSettings;

            internal void SetProjectContext(ProjectContext4 ctx, GDBLaunchParameters parameters)
            {
                // Example: with a null context, _Toolchain is null, NeedsDeployment is true,
                // BinaryTypes becomes just [Custom] and the host is editable.
                _Toolchain = ctx?.GetToolchainDefinition();
                _Context = ctx;
                NeedsDeployment = ctx?.HasValidSecondaryHost ?? true;

                var types = new List<GDBBinaryType>();
                if (!string.IsNullOrEmpty(_Toolchain?.GDB))
                    types.Add(GDBBinaryType.DefaultGDB);
                // The comparison with false holds only for a non-null context with no valid
                // primary host. A null context yields null here and LLDB is not offered.
                if (ctx?.HasValidPrimaryHost == false)
                    types.Add(GDBBinaryType.DefaultLLDB);
                // Custom is added unconditionally and is always the last choice.
                types.Add(GDBBinaryType.Custom);
                BinaryTypes = types.ToArray();
                AllowChangingRemoteHost = ctx?.IsEmbeddedProject ?? true;

                // Reloads under the new context, so host-override and toolchain-default decisions
                // in SetParameters see it.
                SetParameters(parameters);
            }

            internal void SetParameters(GDBLaunchParameters value)
            {
                // The whole load runs inside the guard, so the setters it touches skip their
                // cross-propagation into CustomGDBAction. If the guard reports Entered as false,
                // the load is skipped entirely.
                using (var gate = _GDBHostPropagator.Enter())
                {
                    if (!gate.Entered)
                        return;

                    if (value == null)
                        value = new GDBLaunchParametersNewInstance();

                    RemoteHostSettings host;
                    // A stored override is used only for embedded projects with a context;
                    // otherwise the build-machine shortcut is selected. SetGDBHost gets no update
                    // flag here, so no deferred path or command rewrite is scheduled.
                    if (value.RemoteHostOverride != null && _Context != null && _Context.IsEmbeddedProject)
                        host = value.RemoteHostOverride;
                    else
                        host = RemoteHostSettings.BuildMachineShortcut;

                    SetGDBHost(host);

                    // An empty GDBExe means the toolchain default, and SetBinaryType fills
                    // GDBCommand from the toolchain. Example: GDBExe null with no toolchain falls
                    // through to Custom with an empty GDBCommand.
                    if (string.IsNullOrEmpty(value.GDBExe) && _Toolchain != null)
                    {
                        SetBinaryType(GDBBinaryType.DefaultGDB);
                        GDBEnvironment = _Toolchain?.Environment?.ToStringArray();
                    }
                    else if (value.GDBExe == "$(DRAVIDOR_LLDB_PATH)")
                    {
                        SetBinaryType(GDBBinaryType.DefaultLLDB);
                        GDBEnvironment = _Toolchain?.Environment?.ToStringArray();
                    }
                    else
                    {
                        SetBinaryType(GDBBinaryType.Custom);
                        // Only the custom choice keeps the environment stored in the parameters;
                        // the default choices take the toolchain environment.
                        GDBEnvironment = value.GDBEnvironment?.ToStringArray();
                        GDBCommand = value.GDBExe;
                    }

                    SetTypeSpecificProperties(value);
                }
            }

            private void SetTypeSpecificProperties(GDBLaunchParameters value)
            {
                // Defaults are reset first so that modes which don't set these fields do not keep
                // values from a previous mode. Each assignment triggers a rebuild while LaunchMode
                // still holds the old mode, until each branch sets it.
                MainExecutablePath = AttachedProcess = "$(TargetPath)";
                GDBServerPort = 2000;

                if (value is GDBLaunchParametersNewInstance newInstance)
                {
                    _RemoteExeOverride = newInstance.AlternateRemotePath;
                    MainExecutablePath = newInstance.DebuggedProgram;
                    WorkingDirectory.EffectiveValue = newInstance.WorkingDirectory;
                    Arguments = newInstance.ProgramArguments;
                    GDBServerPort = newInstance.GDBServerPort;
                    Environment = newInstance.ProgramEnvironment;
                    CustomGDBServerPath.EffectiveValue = newInstance.GDBServerOverride;
                    // Because SetParameters holds the guard, setting LaunchMode in these branches
                    // never runs the custom-conversion path in its setter.
                    LaunchMode = GDBLaunchMode.NewInstance;
                }
                else if (value is GDBLaunchParametersAttach attach)
                {
                    AttachedProcess = attach.AutoAttachExecutable;
                    AttachMode = attach.AttachMode;
                    AttachPID = attach.AutoAttachPID;
                    NoInitialStop = attach.NoInitialStop;
                    MainExecutablePath = attach.DebuggedProgram;
                    CustomGDBServerPath.EffectiveValue = attach.GDBServerOverride;
                    GDBServerPort = attach.GDBServerPort;
                    LaunchMode = GDBLaunchMode.Attach;
                }
                else if (value is GDBLaunchParametersPython python)
                {
                    // In Python mode MainExecutablePath holds the interpreter and PythonScript the
                    // script; RebuildValue maps them back the same way.
                    PythonScript = python.DebuggedProgram;
                    WorkingDirectory.EffectiveValue = python.WorkingDirectory;
                    Arguments = python.ProgramArguments;
                    MainExecutablePath = python.PythonExecutable;
                    Environment = python.ProgramEnvironment;
                    SupportPythonBreakpoints = python.StepAndBreakpointSupport;
                    StopAtPythonException = python.StopAtExceptions;
                    ExtraDeploymentSource.EffectiveValue = python.DeployedScriptDirectory;
                    LaunchMode = GDBLaunchMode.Python;
                }
                else if (value is GDBLaunchParametersGDBStub stub)
                {
                    MainExecutablePath = stub.DebuggedProgram;
                    // A missing stub command becomes an empty action. Its host is forced to the
                    // deployment-machine shortcut whether or not the host is editable.
                    var stubAction = stub.GDBStubCommand?.Clone() ?? new CommandLineAction();
                    stubAction.RemoteHost = RemoteHostSettings.DeploymentMachineShortcut;
                    GDBStubAction = stubAction;
                    _StubSettings = stub.GDBServerSettings;
                    GDBServerPort = stub.GDBServerPort;
                    LaunchMode = GDBLaunchMode.GDBStub;
                }
                else if (value is GDBLaunchParametersCustom custom)
                {
                    // The mode is set before the custom fields, so the GDBCommand and
                    // GDBEnvironment setters see Custom, though the held guard keeps them from
                    // touching CustomGDBAction.
                    LaunchMode = GDBLaunchMode.Custom;
                    DoApplyCustomLaunchParameters(custom);
                }
            }

            private void DoApplyCustomLaunchParameters(GDBLaunchParametersCustom customLaunch)
            {
                // The action gets the current GDBHost before being assigned, so the host
                // comparison in the CustomGDBAction setter cannot mark the binary type Custom
                // merely because of a host mismatch. A null action is stored as null.
                var action = customLaunch.BuildCommandLineAction();
                if (action != null)
                    action.RemoteHost = GDBHost;

                CustomGDBAction = action;
                GDBStubAction = customLaunch.GDBServerCommand;
                _StubSettings = customLaunch.GDBServerSettings;
                TargetSelectionCommand = customLaunch.TargetSelectionCommand;
                SessionStartMode = customLaunch.SessionStartMode;
                AttachPID = customLaunch.AttachPID;
            }

            GDBBinaryType[] _BinaryTypes;
            public GDBBinaryType[] BinaryTypes
            {
                get { return _BinaryTypes; }
                // These three properties describe the view, not the parameters, so they notify
                // without rebuilding.
                set { _BinaryTypes = value; OnNonPropertyChanged(nameof(BinaryTypes)); }
            }

            bool _AllowChangingRemoteHost;
            public bool AllowChangingRemoteHost
            {
                get { return _AllowChangingRemoteHost; }
                // IsCustomDebuggerWithEditableHost is derived from this value, so it is notified
                // too.
                set { _AllowChangingRemoteHost = value; OnNonPropertyChanged(nameof(AllowChangingRemoteHost)); OnNonPropertyChanged(nameof(IsCustomDebuggerWithEditableHost)); }
            }

            bool _NeedsDeployment;
            public bool NeedsDeployment
            {
                get { return _NeedsDeployment; }
                set { _NeedsDeployment = value; OnNonPropertyChanged(nameof(NeedsDeployment)); }
            }

            GDBBinaryType _BinaryType;
            public GDBBinaryType BinaryType
            {
                get { return _BinaryType; }
                set
                {
                    // The public setter also moves the host: DefaultGDB selects the build-machine
                    // shortcut and DefaultLLDB a host with no transport. Custom leaves both
                    // unchanged.
                    SetBinaryType(value, true);
                }
            }

            public bool IsCustomDebugger
            {
                get
                {
                    return _BinaryType == GDBBinaryType.Custom;
                }
            }

            public bool IsCustomDebuggerWithEditableHost
            {
                get
                {
                    return _BinaryType == GDBBinaryType.Custom && AllowChangingRemoteHost;
                }
            }

            private void SetBinaryType(GDBBinaryType value, bool updateGDBHost = false)
            {
                _BinaryType = value;
                // Custom has no case, so the current command and host stay as they were for the
                // user to edit. DefaultGDB leaves GDBCommand unchanged when the toolchain has no
                // GDB path.
                switch (value)
                {
                    case GDBBinaryType.DefaultGDB:
                        if (!string.IsNullOrEmpty(_Toolchain?.GDB))
                            GDBCommand = _Toolchain.GDB;
                        if (updateGDBHost)
                            SetGDBHost(RemoteHostSettings.BuildMachineShortcut);
                        break;
                    case GDBBinaryType.DefaultLLDB:
                        GDBCommand = "$(DRAVIDOR_LLDB_PATH)";
                        if (updateGDBHost)
                            SetGDBHost(new RemoteHostSettings() { Transport = TransportType.None });
                        break;
                }
                // Sent through OnPropertyChanged, so each of these notifications also rebuilds the
                // parameters.
                OnPropertyChanged(nameof(BinaryType));
                OnPropertyChanged(nameof(IsCustomDebugger));
                OnPropertyChanged(nameof(IsCustomDebuggerWithEditableHost));
            }

            string _GDBCommand;
            public string GDBCommand
            {
                get { return _GDBCommand; }
                set
                {
                    _GDBCommand = value;
                    // In Custom mode the new command is written into a clone of CustomGDBAction
                    // and reassigned. The held guard keeps that setter from writing the command
                    // back here. When the CustomGDBAction setter is the caller, the guard keeps
                    // this block from running.
                    using (var gate = _GDBHostPropagator.Enter())
                    {
                        if (gate.Entered && LaunchMode == GDBLaunchMode.Custom)
                        {
                            var newAction = CustomGDBAction?.Clone();
                            if (newAction != null) { newAction.Command = value; CustomGDBAction = newAction; }
                        }
                    }
                    OnPropertyChanged(nameof(GDBCommand));
                }
            }

            string[] _GDBEnvironment;
            public string[] GDBEnvironment
            {
                get { return _GDBEnvironment; }
                set
                {
                    _GDBEnvironment = value;
                    // Same propagation as GDBCommand, converting the string array into the
                    // action's environment.
                    using (var gate = _GDBHostPropagator.Enter())
                    {
                        if (gate.Entered && LaunchMode == GDBLaunchMode.Custom)
                        {
                            var newAction = CustomGDBAction?.Clone();
                            if (newAction != null) { newAction.Environment = ModifiedEnvirionment.FromStringArray(value); CustomGDBAction = newAction; }
                        }
                    }
                    OnPropertyChanged(nameof(GDBEnvironment));
                }
            }

            RemoteHostSettings _GDBHost;
            public RemoteHostSettings GDBHost
            {
                get { return _GDBHost; }
                set
                {
                    // Passes true so that host changes made through binding can schedule the
                    // deferred path and command adjustments.
                    SetGDBHost(value, true);
                }
            }

            private void SetGDBHost(RemoteHostSettings value, bool updateDebuggerSettings = false)
            {
                // Equal hosts return before any notification. This ends the loops between the
                // host, the custom action and this method.
                if (RemoteHostSettings.AreEqual(_GDBHost, value))
                    return;
                _GDBHost = value;
                OnPropertyChanged(nameof(GDBHost));
                // Deferred only when requested, the host is editable, non-null and deployment is
                // needed. BeginInvoke runs the adjustment after the current change completes.
                if (updateDebuggerSettings && AllowChangingRemoteHost && value != null && NeedsDeployment)
                    _Dispatcher.BeginInvoke((Action)UpdateDebuggerSettingsWhenChangingHost);
                using (var gate = _GDBHostPropagator.Enter())
                {
                    if (gate.Entered && CustomGDBAction != null)
                    {
                        // Keeps the custom action's host in step with GDBHost unless the guard
                        // shows propagation is already under way.
                        CustomGDBAction = CustomGDBAction?.Clone()?.ReplaceRemoteHost(value);
                    }
                }
            }

            void UpdateDebuggerSettingsWhenChangingHost()
            {
                try
                {
                    bool modified = false;
                    // Example: switching to the deployment-machine shortcut while the program is
                    // "$(TargetPath)" rewrites it to "$(DeployPath)", the command to "gdb" and the
                    // environment to empty. Other custom paths are left alone.
                    if (_GDBHost.Equals(RemoteHostSettings.DeploymentMachineShortcut))
                    {
                        if (MainExecutablePath == "$(TargetPath)" || MainExecutablePath == "$(DeployPath)")
                        {
                            MainExecutablePath = "$(DeployPath)";
                            GDBEnvironment = new string[0];
                            GDBCommand = "gdb";
                            modified = true;
                        }
                    }

                    if (_GDBHost.Equals(RemoteHostSettings.BuildMachineShortcut))
                    {
                        // The reverse rewrite applies only to the exact "$(DeployPath)" value,
                        // restoring the toolchain GDB and environment.
                        if (MainExecutablePath == "$(DeployPath)")
                        {
                            MainExecutablePath = "$(TargetPath)";
                            GDBCommand = _Toolchain?.GDB;
                            GDBEnvironment = _Toolchain?.Environment?.ToStringArray();
                            modified = true;
                        }
                    }
                    using (var gate = _GDBHostPropagator.Enter())
                    {
                        if (modified && gate.Entered && CustomGDBAction != null)
                        {
                            var newAction = CustomGDBAction?.Clone();
                            if (newAction != null)
                            {
                                // Only arguments starting with the MI prefix are rewritten, and
                                // they are replaced entirely. Example: they become --interpreter
                                // mi --args "$(DeployPath)", dropping anything that followed the
                                // old quoted path.
                                if (newAction.Arguments?.StartsWith("--interpreter mi --args \"") == true)
                                {
                                    newAction.Arguments = "--interpreter mi --args \"" + MainExecutablePath + "\"";
                                    CustomGDBAction = newAction;
                                }
                            }
                        }
                    }
                }
                catch
                {
                }
            }

            GDBLaunchMode _LaunchMode;
            public GDBLaunchMode LaunchMode
            {
                get { return _LaunchMode; }
                set
                {
                    // The conversion runs before _LaunchMode is assigned, so RebuildValue still
                    // builds the old mode's parameters and converts those into custom ones.
                    // Reordering would convert a custom configuration into itself.
                    if (value == GDBLaunchMode.Custom)
                    {
                        using (var gate = _GDBHostPropagator.Enter())
                        {
                            if (gate.Entered)
                            {
                                try
                                {
                                    // Only a ProjectContext3 context can be converted. Any
                                    // exception is logged, and the mode is still switched.
                                    var context = _Context as ProjectContext3 ?? throw new Exception("No project context");
                                    var converter = GdbDebugSession2.LaunchStrategy.Create(RebuildValue(), context, false, null);
                                    if (converter != null)
                                        DoApplyCustomLaunchParameters(converter.TryCreateCustomParameters(context));
                                }
                                catch (Exception ex)
                                {
                                    Logger.Logger6.LogException(ex, "failed to convert gdb launch parameters to custom");
                                }
                            }
                        }
                    }
                    _LaunchMode = value;
                    OnPropertyChanged(nameof(LaunchMode));
                }
            }

            string _MainExecutablePath;
            public string MainExecutablePath
            {
                get { return _MainExecutablePath; }
                set { _MainExecutablePath = value; OnPropertyChanged(nameof(MainExecutablePath)); }
            }

            public GatedTextValue WorkingDirectory { get; }
            public GatedTextValue CustomGDBServerPath { get; }

            public GatedTextValue ExtraDeploymentSource { get; }

            string _PythonScript;
            public string PythonScript
            {
                get { return _PythonScript; }
                set { _PythonScript = value; OnPropertyChanged(nameof(PythonScript)); }
            }

            VisualGDBProjectHelpers.AutoAttachMode _AttachMode;
            public VisualGDBProjectHelpers.AutoAttachMode AttachMode
            {
                get { return _AttachMode; }
                set { _AttachMode = value; OnPropertyChanged(nameof(AttachMode)); }
            }

            string _AttachedProcess;
            public string AttachedProcess
            {
                get { return _AttachedProcess; }
                set { _AttachedProcess = value; OnPropertyChanged(nameof(AttachedProcess)); }
            }

            int _AttachPID;
            public int AttachPID
            {
                get { return _AttachPID; }
                set { _AttachPID = value; OnPropertyChanged(nameof(AttachPID)); }
            }

            bool _NoInitialStop;
            public bool NoInitialStop
            {
                get { return _NoInitialStop; }
                set { _NoInitialStop = value; OnPropertyChanged(nameof(NoInitialStop)); }
            }

            string _Arguments;
            public string Arguments
            {
                get { return _Arguments; }
                set { _Arguments = value; OnPropertyChanged(nameof(Arguments)); }
            }

            string _Environment;
            public string Environment
            {
                get { return _Environment; }
                set { _Environment = value; OnPropertyChanged(nameof(Environment)); }
            }

            /// <summary>
            /// Matches the port that SetTypeSpecificProperties resets to before loading.
            /// </summary>
            int _GDBServerPort = 2000;
            public int GDBServerPort
            {
                get { return _GDBServerPort; }
                set { _GDBServerPort = value; OnPropertyChanged(nameof(GDBServerPort)); }
            }

            VisualGDBProjectHelpers.SessionStartMode _SessionStartMode;
            public VisualGDBProjectHelpers.SessionStartMode SessionStartMode
            {
                get { return _SessionStartMode; }
                set { _SessionStartMode = value; OnPropertyChanged(nameof(SessionStartMode)); }
            }

            string _TargetSelectionCommand;
            public string TargetSelectionCommand
            {
                get { return _TargetSelectionCommand; }
                set { _TargetSelectionCommand = value; OnPropertyChanged(nameof(TargetSelectionCommand)); }
            }

            bool _SupportPythonBreakpoints;
            public bool SupportPythonBreakpoints
            {
                get { return _SupportPythonBreakpoints; }
                set { _SupportPythonBreakpoints = value; OnPropertyChanged(nameof(SupportPythonBreakpoints)); }
            }

            bool _StopAtPythonException;
            public bool StopAtPythonException
            {
                get { return _StopAtPythonException; }
                set { _StopAtPythonException = value; OnPropertyChanged(nameof(StopAtPythonException)); }
            }

            CommandLineAction _GDBStubAction;
            public CommandLineAction GDBStubAction
            {
                get { return _GDBStubAction; }
                set
                {
                    // Modifies the given action itself: when the host is not editable, its host is
                    // forced to the deployment-machine shortcut.
                    if (value != null && !AllowChangingRemoteHost)
                        value.RemoteHost = RemoteHostSettings.DeploymentMachineShortcut;

                    _GDBStubAction = value;
                    OnPropertyChanged(nameof(GDBStubAction));
                }
            }

            CommandLineAction _CustomGDBAction;
            public CommandLineAction CustomGDBAction
            {
                get { return _CustomGDBAction; }
                set
                {
                    if (value != null)
                    {
                        if (AllowChangingRemoteHost)
                        {
                            using (var gate = _GDBHostPropagator.Enter())
                            {
                                if (gate.Entered)
                                {
                                    // Example: an action with the same host and command but a
                                    // non-empty environment still switches the binary type to
                                    // Custom, through the public setter, before the command,
                                    // environment and host are copied in.
                                    if (!RemoteHostSettings.AreEqual(GDBHost, value.RemoteHost) || GDBCommand != value.Command || !DataExtensions.IsNullOrEmpty(value.Environment?.Records))
                                        BinaryType = GDBBinaryType.Custom;
                                    GDBCommand = value.Command;
                                    GDBEnvironment = value.Environment?.ToStringArray();
                                    SetGDBHost(value.RemoteHost, true);
                                }
                            }
                        }
                        else
                            value.RemoteHost = RemoteHostSettings.BuildMachineShortcut;
                    }
                    _CustomGDBAction = value;
                    OnPropertyChanged(nameof(CustomGDBAction));
                }
            }

            protected override void OnPropertyChanged(string name)
            {
                // Every notified change rebuilds and raises ParametersChanged, so loading one
                // configuration produces many intermediate rebuilds.
                base.OnPropertyChanged(name);
                RebuildValue();
            }

            /// <summary>
            /// Notifies bindings without rebuilding, for view-only properties.
            /// </summary>
            void OnNonPropertyChanged(string name) => base.OnPropertyChanged(name);

            GDBLaunchParameters RebuildValue()
            {
                GDBLaunchParameters parameters;
                // Unknown modes fall through to a new-instance configuration.
                switch (LaunchMode)
                {
                    case GDBLaunchMode.NewInstance:
                    default:
                        parameters = new GDBLaunchParametersNewInstance()
                        {
                            DebuggedProgram = MainExecutablePath,
                            WorkingDirectory = WorkingDirectory.EffectiveValue,
                            ProgramArguments = Arguments,
                            ProgramEnvironment = Environment,
                            GDBServerOverride = CustomGDBServerPath.EffectiveValue,
                            GDBServerPort = GDBServerPort,
                            AlternateRemotePath = _RemoteExeOverride,
                        };
                        break;
                    case GDBLaunchMode.Attach:
                        parameters = new GDBLaunchParametersAttach()
                        {
                            AutoAttachExecutable = AttachedProcess,
                            AttachMode = AttachMode,
                            AutoAttachPID = AttachPID,
                            DebuggedProgram = MainExecutablePath,
                            GDBServerOverride = CustomGDBServerPath.EffectiveValue,
                            GDBServerPort = GDBServerPort,
                            NoInitialStop = NoInitialStop,
                        };
                        break;
                    case GDBLaunchMode.Python:
                        parameters = new GDBLaunchParametersPython()
                        {
                            DebuggedProgram = PythonScript,
                            WorkingDirectory = WorkingDirectory.EffectiveValue,
                            ProgramArguments = Arguments,
                            PythonExecutable = MainExecutablePath,
                            ProgramEnvironment = Environment,
                            StepAndBreakpointSupport = SupportPythonBreakpoints,
                            StopAtExceptions = StopAtPythonException,
                            DeployedScriptDirectory = ExtraDeploymentSource.EffectiveValue,
                        };
                        break;
                    case GDBLaunchMode.GDBStub:
                        parameters = new GDBLaunchParametersGDBStub()
                        {
                            DebuggedProgram = MainExecutablePath,
                            GDBStubCommand = GDBStubAction,
                            GDBServerSettings = _StubSettings,
                            GDBServerPort = GDBServerPort,
                        };
                        break;
                    case GDBLaunchMode.Custom:
                        // The session start mode passed here is overwritten by SessionStartMode a
                        // few lines below.
                        var customParameters = GDBLaunchParametersCustom.FromCommandLineAction(CustomGDBAction, VisualGDBProjectHelpers.SessionStartMode.UsingRun);
                        // Stub settings are attached only when a stub command exists.
                        if (GDBStubAction != null)
                        {
                            customParameters.GDBServerCommand = GDBStubAction;
                            customParameters.GDBServerSettings = _StubSettings;
                        }
                        customParameters.TargetSelectionCommand = TargetSelectionCommand;
                        customParameters.SessionStartMode = SessionStartMode;
                        customParameters.AttachPID = AttachPID;
                        parameters = customParameters;
                        break;
                }

                if (LaunchMode != GDBLaunchMode.Custom)
                {
                    // Example: binary type Custom with an empty command writes null. SetParameters
                    // later reads that as the toolchain default whenever a toolchain exists.
                    if (BinaryType == GDBBinaryType.Custom && !MeldeTia.Tools.DataExtensions.IsNullOrEmpty(GDBCommand))
                    {
                        parameters.GDBExe = GDBCommand;
                        parameters.GDBEnvironment = ModifiedEnvirionment.FromStringArray(GDBEnvironment);
                    }
                    else if (BinaryType == GDBBinaryType.DefaultLLDB)
                    {
                        parameters.GDBExe = "$(DRAVIDOR_LLDB_PATH)";
                        parameters.GDBEnvironment = _Toolchain?.Environment;
                    }
                    else
                    {
                        // A null GDBExe stands for the toolchain default, matching how
                        // SetParameters reads it.
                        parameters.GDBExe = null;
                    }
                }

                ApplyRemoteHostOverride(parameters);

                ParametersChanged?.Invoke(parameters);
                return parameters;
            }

            private void ApplyRemoteHostOverride(GDBLaunchParameters parameters)
            {
                // Example: Custom binary type with a valid host equal to the context's
                // DefaultRemoteHost gets a null override; a different valid host is stored.
                if (parameters == null)
                    return;
                // The != false test is true both for a null context and for embedded projects.
                if (_Context?.IsEmbeddedProject != false && RemoteHostSettings.IsValid(GDBHost))
                {
                    if (!GDBHost.Equals(_Context?.DefaultRemoteHost))
                    {
                        if (BinaryType == GDBBinaryType.Custom)
                        {
                            parameters.RemoteHostOverride = GDBHost;
                            return;
                        }
                    }
                }
                parameters.RemoteHostOverride = null;
            }

            internal void FilterRemoteFSAccessor(ref IFSAccessor accessor)
            {
                // Only a custom debugger changes the accessor; for the default choices the
                // caller's accessor is left as it was.
                if (BinaryType == GDBBinaryType.Custom)
                {
                    RemoteHostSettings val = GDBHost;
                    // The host is expanded through the context's CommandTransformer when one
                    // exists; an invalid result nulls the accessor.
                    if (_Context?.CommandTransformer != null)
                    {
                        RemoteHostSettings mappedHost = _Context.CommandTransformer.ExpandVariables(GDBHost);
                        val = mappedHost;
                    }
                    if (RemoteHostSettings.IsValid(val))
                    {
                        accessor = new RemoteFSAccessor(val);
                    }
                    else
                    {
                        accessor = null;
                    }
                }
            }

            internal void EditStubSettings()
            {
                // The field is passed by reference so the modal window can replace the settings;
                // the rebuild happens only when it returns true.
                if (CommonGDBServerSettingsControl.RunInModalWindow(ref _StubSettings))
                    RebuildValue();
            }

            /// <summary>
            /// Shared by every propagation path: SetParameters, the command, environment, host and
            /// launch-mode setters, the custom action setter and the deferred host adjustment.
            /// </summary>
            ReentrancyGuard _GDBHostPropagator = new ReentrancyGuard();
        }
    }
}
