/*
 * Edits the settings for an embedded quick-debug session and keeps three WPF dependency properties
 * (Settings, InitialBreakpoint, ValidationMessage) in step with a ControllerImpl view model.
 * Values flow both ways: OnPropertyChanged pushes bound values into the controller, and the
 * controller's SettingsChanged, PropertyChanged and ReportValidationResults events push values
 * back through BindingTarget.SetValueOrBind. Each direction runs inside a ReentrancyGuard, so a
 * value written by one side does not bounce back and re-trigger the other. The controller builds
 * an EmbeddedQuickDebugSettings object on demand from the toolchain, MCU, debug method and initial
 * stop mode, and it revalidates after every property change. An MCU ID and a debug method read
 * from settings are held back until the MCU list finishes loading.
 */
using BSPEngine;
using VelmeNex.WPF.Basics;
using ZalmeZa.Commands;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using VisualGDB.Add_In;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.GUI.WPF;
using VisualGDB.WPF.Embedded;
using VisualGDBProjectHelpers;

namespace VisualGDB.Common_GUI.WPF.QuickDebug
{
    /// <summary>
    /// Interaction logic for EmbeddedQuickDebugSettingsControl.xaml
    /// </summary>
    public partial class EmbeddedQuickDebugSettingsControl : UserControl
    {
        private MCUSelector _MCUSelector;
        /// <summary>
        /// Guards the Settings round trip between the dependency property and Controller.Settings.
        /// </summary>
        private ReentrancyGuard _Breaker = new ReentrancyGuard();
        /// <summary>
        /// Guards the InitialBreakpoint round trip, so a value pushed from the controller is not
        /// written back to it.
        /// </summary>
        private ReentrancyGuard _InitialBreakpointBreaker = new ReentrancyGuard();
        /// <summary>
        /// Guards the debug method exchange between debugConfigurator and
        /// Controller.ConfiguredDebugMethod.
        /// </summary>
        private ReentrancyGuard _DebugMethodConfigBreaker = new ReentrancyGuard();

        public static readonly DependencyProperty SettingsProperty = DependencyProperty.Register("Settings", typeof(EmbeddedQuickDebugSettings), typeof(EmbeddedQuickDebugSettingsControl));
        public static readonly DependencyProperty InitialBreakpointProperty = DependencyProperty.Register("InitialBreakpoint", typeof(String), typeof(EmbeddedQuickDebugSettingsControl));
        /// <summary>
        /// Binds two-way by default, so the validation messages set from the constructor reach a
        /// bound consumer without an explicit Mode.
        /// </summary>
        public static readonly DependencyProperty ValidationMessageProperty = DependencyProperty.Register("ValidationMessage", typeof(BasicStatusMessage), typeof(EmbeddedQuickDebugSettingsControl),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public EmbeddedQuickDebugSettingsControl()
        {
            InitializeComponent();
            Controller.SettingsChanged += Controller_SettingsChanged;
            Controller.PropertyChanged += Controller_PropertyChanged;
            // Every controller property change sends either the first failed input check or null,
            // and this handler stores it in ValidationMessage.
            Controller.ReportValidationResults += delegate (BasicStatusMessage r) { BindingTarget.SetValueOrBind(this, ValidationMessageProperty, r, SetValueOptions.Current); };
        }

        private void Controller_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only these three properties change which MCU and debug method the configurator must
            // show, so other notifications skip the reinitialisation.
            if (e.PropertyName == "SelectedMCU" || e.PropertyName == "ConfiguredDebugMethod" || e.PropertyName == "NoExplicitMCU")
                using (var b = _DebugMethodConfigBreaker.Enter())
                    if (b.Entered)
                    {
                        // There are three cases: manual mode uses the fake MCU built from the
                        // current toolchain, no selection clears the configurator, and otherwise
                        // the selected MCU is wrapped with its default property values. If
                        // Initialize raises the configurator's change events synchronously,
                        // ExportDebugMethod finds this guard already held and does not overwrite
                        // ConfiguredDebugMethod.
                        BSPEngine.LoadedBSP.LoadedMCU mcu = Controller.SelectedMCU?.MCU;
                        if (Controller.NoExplicitMCU)
                            debugConfigurator.Initialize(Controller.BuildFakeMCU(), Controller.ConfiguredDebugMethod);
                        else if (mcu == null)
                            debugConfigurator.Initialize(null, default(BSPEngine.DebugMethodReference));
                        else
                        {
                            // When ConfigurableProperties is null, the MCU is configured with a
                            // null set of property values.
                            BSPEngine.LoadedBSP.ConfiguredMCU outputMCU = new BSPEngine.LoadedBSP.ConfiguredMCU(mcu, mcu.ExpandedMCU.ConfigurableProperties?.GetDefaultPropertyValues());
                            debugConfigurator.Initialize(outputMCU, Controller.ConfiguredDebugMethod);
                        }
                    }

            // _MCUSelector stays null until MCUSelector_Loaded runs, so an early open of the
            // dropdown does nothing here.
            if (e.PropertyName == "MCUDropdownIsOpen" && Controller.MCUDropdownIsOpen)
                _MCUSelector?.FocusFilter();

            if (e.PropertyName == "InitialBreakpoint")
                using (var b = _InitialBreakpointBreaker.Enter())
                    if (b.Entered)
                        BindingTarget.SetValueOrBind(this, InitialBreakpointProperty, Controller.InitialBreakpoint, SetValueOptions.Current);
        }

        /// <summary>
        /// An MCU ID with this value together with the in-place BSP ID marks settings saved in
        /// manual mode (see the Settings setter).
        /// </summary>
        private const string FakeMCUID = "UNKNOWN_MCU";

        public EmbeddedQuickDebugSettings Settings
        {
            get { return (EmbeddedQuickDebugSettings)GetValue(SettingsProperty); }
            set { SetValue(SettingsProperty, value); }
        }
        public string InitialBreakpoint
        {
            get { return (string)GetValue(InitialBreakpointProperty); }
            set { SetValue(InitialBreakpointProperty, value); }
        }
        public BasicStatusMessage ValidationMessage
        {
            get { return (BasicStatusMessage)GetValue(ValidationMessageProperty); }
            set { SetValue(ValidationMessageProperty, value); }
        }

        /// <summary>
        /// Created as an initializer, so it already exists when the constructor subscribes to its
        /// events.
        /// </summary>
        public ControllerImpl Controller { get; } = new ControllerImpl();

        /// <summary>
        /// Controller.Settings builds a new object on each read, so every change hands a fresh
        /// settings instance to the binding.
        /// </summary>
        void Controller_SettingsChanged(object sender, EventArgs e)
        {
            using (var b = _Breaker.Enter())
                if (b.Entered)
                    BindingTarget.SetValueOrBind(this, SettingsProperty, Controller.Settings, SetValueOptions.Current);
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            // A null or wrongly typed value becomes null, which the controller treats as empty
            // settings.
            if (e.Property == SettingsProperty)
                using (var b = _Breaker.Enter())
                    if (b.Entered)
                        Controller.Settings = e.NewValue as EmbeddedQuickDebugSettings;
            if (e.Property == InitialBreakpointProperty)
                using (var b = _InitialBreakpointBreaker.Enter())
                    if (b.Entered)
                    {
                        Controller.InitialBreakpoint = e.NewValue as string;
                        // Recomputes the stop mode from the new breakpoint. While this call holds
                        // the controller's guard, ApplyInitialStopMode is skipped, so the
                        // breakpoint is not cleared again.
                        Controller.UpdateInitialStopMode();
                    }
        }

        /// <summary>
        /// If the configurator has no configured method, the default reference is stored; its null
        /// ID then makes validation report that a debug method is missing.
        /// </summary>
        private void ExportDebugMethod()
        {
            using (var b = _DebugMethodConfigBreaker.Enter())
                if (b.Entered)
                    Controller.ConfiguredDebugMethod = debugConfigurator.TryGetConfiguredMethod()?.Context ?? default(DebugMethodReference);
        }

        private void debugConfigurator_DebugMethodChanged(object sender, EventArgs e)
        {
            ExportDebugMethod();
        }

        private void debugConfigurator_SettingsChanged(object sender, EventArgs e)
        {
            ExportDebugMethod();
        }

        private void MCUSelector_Loaded(object sender, RoutedEventArgs e)
        {
            _MCUSelector = sender as MCUSelector;
        }

        /// <summary>
        /// Switches to manual mode and closes the dropdown; the NoExplicitMCU notification
        /// reinitialises the configurator with the fake MCU.
        /// </summary>
        private void EnableManualMode_Click(object sender, RoutedEventArgs e)
        {
            Controller.NoExplicitMCU = true;
            Controller.MCUDropdownIsOpen = false;
        }

        private void MCUSelector_MCULoadCompleted(object sender, EventArgs e)
        {
            Controller.OnMCULoadCompleted();
        }

        /// <summary>
        /// View model behind the control. Each property setter ends in OnPropertyChanged, which
        /// raises SettingsChanged and revalidates, so any edit refreshes the Settings dependency
        /// property.
        /// </summary>
        public class ControllerImpl : NotifyPropertyChangedImpl
        {
            string _DebuggedFile, _MCUDefinitionFile;

            public enum InitialStopModeEnum { None, EntryPoint, SpecificFunction };

            InitialStopModeEnum _InitialStopMode;

            string _InitialStopFunction, _InitialBreakpoint;

            MCUInstance _SelectedMCU;

            bool _NoExplicitMCU;

            DebugMethodReference _ConfiguredDebugMethod;
            /// <summary>
            /// Debug method from the last Settings assignment, held until OnMCULoadCompleted
            /// applies it again and clears it.
            /// </summary>
            DebugMethodReference? _DebugMethodFromSettings;

            MCUSelectionContext _MCUContext;

            string _SelectedMCUID;

            SourceDirMapping _PathMappings;

            public event EventHandler SettingsChanged;

            public GatedTextValue ThreadPlugin { get; } = new GatedTextValue();

            public event Action<BasicStatusMessage> ReportValidationResults;

            bool _StopAtEntryPoint;

            public ControllerImpl()
            {
                // Thread plugin changes raise SettingsChanged directly, without passing through
                // OnPropertyChanged or revalidation.
                ThreadPlugin.PropertyChanged += delegate { SettingsChanged?.Invoke(this, EventArgs.Empty); };
                // Must exist before UpdateMCUList, which reads its SelectedToolchain.
                ToolchainController = new AdvancedToolchainSelectionControl.Controller(new BuildTarget(ToolchainType.Embedded, (RemoteHostSettings)null), DefaultSettings.Instance, null);
                ToolchainController.PropertyChanged += ToolchainController_PropertyChanged;

                UpdateMCUList();
            }

            void ToolchainController_PropertyChanged(object sender, PropertyChangedEventArgs e)
            {
                if (e.PropertyName == "SelectedToolchain")
                    UpdateMCUList();
            }

            /// <summary>
            /// Replaces the MCU context only when the selected toolchain is a ManagedToolchain with
            /// a BSP toolchain; otherwise the previous context is kept.
            /// </summary>
            void UpdateMCUList()
            {
                if (!(ToolchainController.SelectedToolchain is ManagedToolchain mt) || mt.BSPToolchain == null)
                    return;

                MCUContext = new MCUSelectionContext(mt.BSPToolchain, null);
            }

            public string DebuggedFile { get => _DebuggedFile; set { _DebuggedFile = value; OnPropertyChanged("DebuggedFile"); } }
            public string MCUDefinitionFile { get => _MCUDefinitionFile; set { _MCUDefinitionFile = value; OnPropertyChanged("MCUDefinitionFile"); } }

            public AdvancedToolchainSelectionControl.Controller ToolchainController { get; }

            public InitialStopModeEnum InitialStopMode
            {
                get => _InitialStopMode;
                // Setting the mode or the function rewrites InitialBreakpoint through
                // ApplyInitialStopMode.
                set { _InitialStopMode = value; ApplyInitialStopMode(); OnPropertyChanged("InitialStopMode"); }
            }

            public string InitialStopFunction { get => _InitialStopFunction; set { _InitialStopFunction = value; ApplyInitialStopMode(); OnPropertyChanged("InitialStopFunction"); } }

            public string InitialBreakpoint { get => _InitialBreakpoint; set { _InitialBreakpoint = value; OnPropertyChanged("InitialBreakpoint"); } }

            /// <summary>
            /// Checks run in order and the first failure is returned; null means the inputs are
            /// valid. For example, with no ELF file and no MCU, only the ELF message is reported. A
            /// pending CPUMessage warning takes the place of the generic MCU message.
            /// </summary>
            private BasicStatusMessage ValidateInputs()
            {
                if (string.IsNullOrEmpty(DebuggedFile))
                    return new BasicStatusMessage(StatusReportType.Error, "Please select an ELF file to debug");

                if (SelectedMCU == null && !NoExplicitMCU)
                    return CPUMessage ?? new BasicStatusMessage(StatusReportType.Error, "Please select the target MCU");

                if (ConfiguredDebugMethod.ID == null)
                    return new BasicStatusMessage(StatusReportType.Error, "Please select a debug method");

                return null;
            }

            /// <summary>
            /// Order: the base notification first, then SettingsChanged, then validation. An
            /// exception thrown during validation is reported as a message instead of escaping from
            /// the property setter.
            /// </summary>
            protected override void OnPropertyChanged(string name)
            {
                base.OnPropertyChanged(name);

                SettingsChanged?.Invoke(this, EventArgs.Empty);

                try
                {
                    ReportValidationResults?.Invoke(ValidateInputs());
                }
                catch (Exception ex)
                {
                    ReportValidationResults?.Invoke(new BasicStatusMessage(ex));
                }
            }

            public MCUInstance SelectedMCU
            {
                get => _SelectedMCU;
                set
                {
                    // While the dropdown is open, null assignments are ignored, so the current MCU
                    // is kept.
                    if (value == null && MCUDropdownIsOpen)
                        return;

                    if (value != null)
                    {
                        // Choosing an MCU closes the dropdown and clears any warning about a
                        // missing MCU.
                        MCUDropdownIsOpen = false;
                        CPUMessage = null;
                    }

                    _SelectedMCU = value;
                    SelectedMCUID = value?.ID;
                    OnPropertyChanged("SelectedMCU");
                }
            }

            /// <summary>
            /// Builds a configured MCU with ID FakeMCUID, an empty property dictionary and the
            /// current BSP toolchain; any exception gives null.
            /// </summary>
            public LoadedBSP.ConfiguredMCU BuildFakeMCU()
            {
                try
                {
                    return VDMClientEmbeddedSupport.CreateConfiguredMCU(new MCU() { ID = FakeMCUID }, (ToolchainController?.SelectedToolchain as ManagedToolchain)?.BSPToolchain, new PropertyDictionary(), null, null, null);
                }
                catch { return null; } 
            }

            /// <summary>
            /// HasExplicitMCU is derived from this flag, so it is notified as well.
            /// </summary>
            public bool NoExplicitMCU { get => _NoExplicitMCU; set { _NoExplicitMCU = value; OnPropertyChanged("NoExplicitMCU"); OnPropertyChanged("HasExplicitMCU"); } }
            public bool HasExplicitMCU => !_NoExplicitMCU;

            public DebugMethodReference ConfiguredDebugMethod { get => _ConfiguredDebugMethod; set { _ConfiguredDebugMethod = value; OnPropertyChanged("ConfiguredDebugMethod"); } }

            public MCUSelectionContext MCUContext { get => _MCUContext; set { _MCUContext = value; OnPropertyChanged("MCUContext"); } }
            public string SelectedMCUID { get => _SelectedMCUID; set { _SelectedMCUID = value; OnPropertyChanged("SelectedMCUID"); } }

            BasicStatusMessage _CPUMessage;
            public BasicStatusMessage CPUMessage { get => _CPUMessage; set { _CPUMessage = value; OnPropertyChanged("CPUMessage"); } }

            bool _MCUDropdownIsOpen;
            public bool MCUDropdownIsOpen { get => _MCUDropdownIsOpen; set { _MCUDropdownIsOpen = value; OnPropertyChanged("MCUDropdownIsOpen"); } }

            /// <summary>
            /// MCU ID from the last Settings assignment, kept until OnMCULoadCompleted so that an
            /// MCU that cannot be found can be reported.
            /// </summary>
            string _MCUIDFromSettings = null;

            /// <summary>
            /// Shared by UpdateInitialStopMode and ApplyInitialStopMode, so neither one re-triggers
            /// the other through the property setters.
            /// </summary>
            ReentrancyGuard _InitialBreakpointRecursionBreaker = new ReentrancyGuard();

            public EmbeddedQuickDebugSettings Settings
            {
                get
                {
                    // In manual mode the MCU comes from the fake MCU and the definition file from
                    // MCUDefinitionFile. Otherwise the selected MCU's relative definition file is
                    // used, and MCUDefinitionFile serves as the fallback when that is empty.
                    LoadedBSP.LoadedMCU mcu = NoExplicitMCU ? BuildFakeMCU()?.MCU : _SelectedMCU?.MCU;
                    string mcuDefinitionFile = NoExplicitMCU ? MCUDefinitionFile : EmbeddedProjectSubsystem.GetRelativeMcuDefinitionFile(_SelectedMCU?.MCU);
                    if (string.IsNullOrEmpty(mcuDefinitionFile) && !string.IsNullOrEmpty(MCUDefinitionFile))
                        mcuDefinitionFile = MCUDefinitionFile;

                    // Only the EntryPoint mode sets StopAtEntryPoint; the initial breakpoint is
                    // not part of this object and is exposed through InitialBreakpoint instead.
                    return new EmbeddedQuickDebugSettings()
                    {
                        ToolchainID = (ToolchainController.SelectedToolchain as ManagedToolchain)?.BSPToolchain?.Toolchain?.ToolchainID,
                        MCUID = mcu?.ExpandedMCU?.ID,
                        DebugMethod = ConfiguredDebugMethod,
                        DebuggedELFFile = DebuggedFile,
                        ThreadPlugin = ThreadPlugin.EffectiveValue,
                        BSPID = mcu?.BSP?.BSP?.PackageID,
                        MCUDefinitionFile = mcuDefinitionFile,
                        StopAtEntryPoint = InitialStopMode == InitialStopModeEnum.EntryPoint,
                        PathMappings = _PathMappings
                    };
                }
                set
                {
                    // A null value is treated as default settings.
                    var settings = value ?? new EmbeddedQuickDebugSettings();
                    DebuggedFile = settings.DebuggedELFFile;
                    ThreadPlugin.EffectiveValue = settings.ThreadPlugin;
                    MCUDefinitionFile = settings.MCUDefinitionFile;

                    // Looks up the toolchain by ID and version; if none is found, the current
                    // selection is kept. Selecting a toolchain can raise SelectedToolchain and
                    // rebuild MCUContext.
                    var tc = HostHelpers.BspManager.ToolchainProviders.Find(null, new ToolchainKey { ID = settings.ToolchainID, Version = settings.ToolchainVersion }, ToolchainType.Embedded, DeploymentStage.Default);
                    if (tc != null)
                        ToolchainController.SelectSpecificToolchain(tc);

                    // Writes the field directly, without notification, and also keeps a pending
                    // copy for OnMCULoadCompleted.
                    _DebugMethodFromSettings = _ConfiguredDebugMethod = settings.DebugMethod;
                    _MCUIDFromSettings = settings.MCUID;
                    // Manual mode is restored only when both the fake MCU ID and the in-place BSP
                    // ID match.
                    NoExplicitMCU = settings.MCUID == FakeMCUID && settings.BSPID == "com.visualgdb.bsp.in-place";

                    // Only the ID is assigned; this setter does not set SelectedMCU.
                    SelectedMCUID = settings.MCUID;
                    _PathMappings = settings.PathMappings;
                    _StopAtEntryPoint = settings.StopAtEntryPoint;
                    // Recomputes the stop mode from the stored entry-point flag and the current
                    // breakpoint.
                    UpdateInitialStopMode();
                    
                    OnPropertyChanged("Settings");
                }
            }
            /// <summary>
            /// Priority is entry point, then a non-empty breakpoint, then none. For example, with
            /// _StopAtEntryPoint false and InitialBreakpoint "foo", the mode becomes
            /// SpecificFunction and the function becomes "foo"; the other modes show "main".
            /// </summary>
            public void UpdateInitialStopMode()
            {
                using (var b = _InitialBreakpointRecursionBreaker.Enter())
                    if (b.Entered)
                    {
                        if (_StopAtEntryPoint)
                        {
                            InitialStopMode = InitialStopModeEnum.EntryPoint;
                            InitialStopFunction = "main";
                        }
                        else if (!string.IsNullOrEmpty(InitialBreakpoint))
                        {
                            InitialStopMode = InitialStopModeEnum.SpecificFunction;
                            InitialStopFunction = InitialBreakpoint;
                        }
                        else
                        {
                            InitialStopMode = InitialStopModeEnum.None;
                            InitialStopFunction = "main";
                        }
                    }
            }

            /// <summary>
            /// Reverse direction to UpdateInitialStopMode: SpecificFunction copies the function
            /// into InitialBreakpoint, and every other mode clears it.
            /// </summary>
            public void ApplyInitialStopMode()
            {
                using (var b = _InitialBreakpointRecursionBreaker.Enter())
                    if (b.Entered)
                    {
                        switch (InitialStopMode)
                        {
                            case InitialStopModeEnum.SpecificFunction:
                                InitialBreakpoint = InitialStopFunction;
                                break;
                            default:
                                InitialBreakpoint = null;
                                break;
                        }
                    }
            }

            /// <summary>
            /// After loading, a warning is shown when the settings named an MCU that is still not
            /// selected outside manual mode. The pending debug method is then applied again, and
            /// both pending values are cleared so later loads do nothing.
            /// </summary>
            internal void OnMCULoadCompleted()
            {
                if (SelectedMCU == null && !NoExplicitMCU && _MCUIDFromSettings != null)
                    CPUMessage = new BasicStatusMessage(StatusReportType.Warning, "Cannot find MCU with ID = '" + _MCUIDFromSettings + "'. Please install it via Embedded Tools Manager");

                if (_DebugMethodFromSettings != null)
                    ConfiguredDebugMethod = _DebugMethodFromSettings.Value;

                _MCUIDFromSettings = null;
                _DebugMethodFromSettings = null;
            }
        }
    }
}
