/*
 * Shows two switches, tracing while debugging and auto start, for the software tracing block of an
 * embedded debug configuration. ImportSettings loads that block, or a fresh default one, into the
 * two bindable flags, and the change event stays quiet while it runs. Later edits to either flag
 * raise SettingsChanged. ExportSettings writes the flags back into the same block and attaches it
 * to the target settings. The Stub provider builds the control and returns its controller as the
 * page.
 */
using System.Windows;
using System.Windows.Controls;
using VelmeNex.WPF.Basics;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Common_GUI.WPF;
using MeldeTia.Tools;

namespace VisualGDB.Common_GUI.WPF.Property_pages
{
    /// <summary>
    /// Interaction logic for EmbeddedTracingPropertyPage.xaml
    /// </summary>
    internal partial class EmbeddedTracingPropertyPage : UserControl
    {
        public EmbeddedTracingPropertyPage()
        {
            // Controller is assigned before InitializeComponent, so anything the markup reads from
            // it during initialization already sees a non-null value.
            Controller = new ControllerImpl(this);
            InitializeComponent();
        }

        public ControllerImpl Controller { get; }

        public class ControllerImpl : NotifyPropertyChangedImpl, IWpfHost, IPropertyPage
        {
            /// <summary>
            /// True only while ImportSettings runs, so values being loaded are not reported as user
            /// edits.
            /// </summary>
            bool _SettingsImportInProgress;
            bool _EnableTracing;
            /// <summary>
            /// Kept from the last import so that export writes into the same object, and any fields
            /// this page does not show keep their imported values.
            /// </summary>
            EmbeddedSoftwareTracingSettings _TracingSettings;
            bool _AutoStart;

            public ControllerImpl(UIElement control)
            {
                WPFControl = control;
            }

            public bool EnableTracing
            {
                get { return _EnableTracing; }
                set
                {
                    _EnableTracing = value;
                    OnSettingsPropertyChanged(nameof(EnableTracing));
                }
            }

            public bool AutoStart
            {
                get { return _AutoStart; }
                set
                {
                    _AutoStart = value;
                    OnSettingsPropertyChanged(nameof(AutoStart));
                }
            }

            /// <summary>
            /// Bindings are always notified, but SettingsChanged is raised only for edits made
            /// outside an import.
            /// </summary>
            public void OnSettingsPropertyChanged(string name)
            {
                OnPropertyChanged(name);
                if (!_SettingsImportInProgress)
                    SettingsChanged?.Invoke(this, ProjectOptionFlags.None);
            }

            public UIElement WPFControl { get; }
            public System.Windows.Forms.Control Control => null;
            public AutoSizeKind AutoSizeMode => AutoSizeKind.GrowAndShrink;
            public event SettingsChangedHandler SettingsChanged;

            public void ImportSettings(object settingsObject, object pendingChanges)
            {
                try
                {
                    _SettingsImportInProgress = true;
                    var deviceSettings = TypedCast.Cast<EmbeddedDebugSubsystemSettings>(settingsObject);
                    // A configuration without a tracing block gets a new instance with its default
                    // values.
                    _TracingSettings = deviceSettings.SoftwareTracingSettings ?? new EmbeddedSoftwareTracingSettings();
                    EnableTracing = _TracingSettings.TraceWhileDebugging;
                    AutoStart = _TracingSettings.AutoStart;
                }
                finally
                {
                    // Cleared in finally so a failing cast cannot leave the page silently ignoring
                    // every later edit.
                    _SettingsImportInProgress = false;
                }
            }

            public void ExportSettings(object settingsObject, IProjectServiceHost ectx)
            {
                var deviceSettings = TypedCast.Cast<EmbeddedDebugSubsystemSettings>(settingsObject);
                // Export before any import starts from a new default block instead of failing on
                // null.
                if (_TracingSettings == null)
                    _TracingSettings = new EmbeddedSoftwareTracingSettings();
                _TracingSettings.TraceWhileDebugging = EnableTracing;
                _TracingSettings.AutoStart = AutoStart;
                deviceSettings.SoftwareTracingSettings = _TracingSettings;
            }

            public bool TryUpdateProjectContext(ProjectContext3 newProjectContext, ComponentPair ctx2)
            {
                // The context is not stored, and the page always accepts it.
                return true;
            }
        }

        internal class Stub : TypedCast.PathMappingValidatorBase, IPropertyPageProvider2
        {
            public int SortOrder => 4194304;

            public System.Drawing.Image Icon => Properties.Resources.record32;

            public string Title => "Software Tracing";

            public IPropertyPage CreatePropertyPage(ProjectContext3 newProjectContext, ComponentPair ctx2)
            {
                var page = new EmbeddedTracingPropertyPage();
                page.Controller.TryUpdateProjectContext(newProjectContext, ctx2);
                return page.Controller;
            }
        }
    }
}
