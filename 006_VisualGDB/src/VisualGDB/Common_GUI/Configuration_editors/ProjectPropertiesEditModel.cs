/*
 * Holds the project properties dialog's edit state, and builds its exporter pages on request,
 * giving each page a callback into this model.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.ComponentModel;

namespace VisualGDB.Common_GUI.Configuration_editors
{
    /// <summary>
    /// Represents internal edit state of the common project properties dialog
    /// </summary>
    internal partial class ProjectPropertiesEditModel : INotifyPropertyChanged, IDisposable
    {
        private EditContext editContext;
        private readonly AlternateDebuggerSetup debuggerSetup;
        private PropertyChangedEventHandler propertyChangedHandler;
        private bool hasPendingChanges;
        private ProjectContext3 currentSettings;
        private ObservableCollection<IOnDemandPropertyPage> pages;

        public void CreatePendingPages()
        {
            // OfType skips null entries and pages that are not ConfigExporter. The pages field
            // must already be set, or the loop throws. Each page gets its own handler bound to
            // OnSettingsChanged.
            foreach (ConfigExporter page in pages.OfType<ConfigExporter>())
                page.CreatePageIfMissing(currentSettings, new SettingsChangedHandler(OnSettingsChanged), this, Context);
        }
    }
}
