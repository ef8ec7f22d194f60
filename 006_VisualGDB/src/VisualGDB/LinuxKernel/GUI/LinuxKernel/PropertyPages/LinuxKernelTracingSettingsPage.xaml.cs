/*
 * A live-tracing property page that mixes per-project values, kept in
 * LinuxKernelDebugSubsystemSettings, with app-wide tracing preferences. ImportSettings loads both
 * kinds into bindable properties, and every property change raises SettingsChanged. ExportSettings
 * writes the values back and saves the app-wide settings at once. Stub registers the page with a
 * title, icon and sort order, and it gives the host the controller as the page.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using VelmeNex.WPF.Basics;
using ZalmeZa.Commands;
using VisualGDB.Backend;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.LinuxKernel.Subsystems;

namespace VisualGDB.LinuxKernel.GUI.LinuxKernel.PropertyPages
{
    /// <summary>
    /// Interaction logic for LinuxKernelTracingSettingsPage.xaml
    /// </summary>
    partial class LinuxKernelTracingSettingsPage : System.Windows.Controls.UserControl
    {
        public LinuxKernelTracingSettingsPage()
        {
            Controller = new ControllerImpl(this);
            InitializeComponent();
        }

        public ControllerImpl Controller { get; }

        public class ControllerImpl : NotifyPropertyChangedImpl, IProjectContextUpdater, IWpfHost, IPropertyPage
        {
            public System.Windows.UIElement WPFControl { get; }

            public ControllerImpl(LinuxKernelTracingSettingsPage control)
            {
                WPFControl = control;
            }

            /// <summary>
            /// The page is WPF-based, so it is exposed through WPFControl and this WinForms control
            /// is null.
            /// </summary>
            public Control Control => null;

            public AutoSizeKind AutoSizeMode => AutoSizeKind.GrowOnly;

            public event SettingsChangedHandler SettingsChanged;

            /// <summary>
            /// The project values only go into settingsObject, while the app-wide tracing settings
            /// are written and saved right away, even if the project settings are later discarded.
            /// </summary>
            public void ExportSettings(object settingsObject, IProjectServiceHost ectx)
            {
                var target = TypedCast.Cast<LinuxKernelDebugSubsystemSettings>(settingsObject);
                target.ExtraTracedModuleNames = TracedModuleNames;
                target.StartTracingAutomatically = StartTracingAutomatically;
                HostHelpers.AppServices.AppSettings.Tracing.ShowTracepointHighlights = ShowTracepointHighlights;
                HostHelpers.AppServices.AppSettings.Tracing.ShowNewTracepointLinksWhenTracing = ShowNewTracepointLinks;
                HostHelpers.AppServices.AppSettings.Tracing.OpenReportsAfterSessions = OpenReportsAfterSessions;
                HostHelpers.AppServices.AppSettings.Save();
            }

            /// <summary>
            /// Each setter below goes through OnPropertyChanged, so importing also raises
            /// SettingsChanged once for each of the five properties.
            /// </summary>
            public void ImportSettings(object settingsObject, object pendingChanges)
            {
                var target = TypedCast.Cast<LinuxKernelDebugSubsystemSettings>(settingsObject);
                ShowTracepointHighlights = HostHelpers.AppServices.AppSettings.Tracing.ShowTracepointHighlights;
                ShowNewTracepointLinks = HostHelpers.AppServices.AppSettings.Tracing.ShowNewTracepointLinksWhenTracing;
                OpenReportsAfterSessions = HostHelpers.AppServices.AppSettings.Tracing.OpenReportsAfterSessions;
                StartTracingAutomatically = target.StartTracingAutomatically;
                TracedModuleNames = target.ExtraTracedModuleNames;
            }

            /// <summary>
            /// Returns true without using its arguments, so a project-context change never requires
            /// rebuilding the page.
            /// </summary>
            public bool TryUpdateProjectContext(ProjectContext3 newProjectContext, ComponentPair ctx2)
            { return true; }

            /// <summary>
            /// Routes every property change, including changes made during import, to
            /// SettingsChanged with no extra flags.
            /// </summary>
            protected override void OnPropertyChanged(string name)
            {
                base.OnPropertyChanged(name);
                SettingsChanged?.Invoke(this, ProjectOptionFlags.None);
            }

            bool _StartTracingAutomatically;
            public bool StartTracingAutomatically { get => _StartTracingAutomatically; set { _StartTracingAutomatically = value; OnPropertyChanged(nameof(StartTracingAutomatically)); } }

            bool _ShowTracepointHighlights;
            public bool ShowTracepointHighlights { get => _ShowTracepointHighlights; set { _ShowTracepointHighlights = value; OnPropertyChanged(nameof(ShowTracepointHighlights)); } }

            bool _ShowNewTracepointLinks;
            public bool ShowNewTracepointLinks { get => _ShowNewTracepointLinks; set { _ShowNewTracepointLinks = value; OnPropertyChanged(nameof(ShowNewTracepointLinks)); } }

            bool _OpenReportsAfterSessions;
            public bool OpenReportsAfterSessions { get => _OpenReportsAfterSessions; set { _OpenReportsAfterSessions = value; OnPropertyChanged(nameof(OpenReportsAfterSessions)); } }

            string[] _TracedModuleNames;
            /// <summary>
            /// The array is passed by reference in both directions, both on import and on export.
            /// </summary>
            public string[] TracedModuleNames { get => _TracedModuleNames; set { _TracedModuleNames = value; OnPropertyChanged(nameof(TracedModuleNames)); } }
        }

        internal class Stub : TypedCast.PathMappingValidatorBase, IPropertyPageProvider2
        {
            public int SortOrder => 4194304;
            public Image Icon => VisualGDB.Properties.Resources.record32;
            public string Title => "Live Tracing";
            /// <summary>
            /// The controller is returned as the IPropertyPage. The control stays reachable through
            /// WPFControl.
            /// </summary>
            public IPropertyPage CreatePropertyPage(ProjectContext3 newProjectContext, ComponentPair ctx2)
            {
                var ctl = new LinuxKernelTracingSettingsPage();
                ctl.Controller.TryUpdateProjectContext(newProjectContext, ctx2);
                return ctl.Controller;
            }
        }
    }
}
