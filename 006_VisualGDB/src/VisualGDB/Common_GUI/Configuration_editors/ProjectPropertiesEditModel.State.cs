using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace VisualGDB.Common_GUI.Configuration_editors
{
    internal partial class ProjectPropertiesEditModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// The configuration whose settings are edited.
        /// </summary>
        private readonly IProjectConfigurationView project;

        /// <summary>
        /// Lets a page close the properties window and run an action on the project; clones of
        /// this model keep it.
        /// </summary>
        protected readonly IWindowCloseRequest windowCloseRequest;

        /// <summary>
        /// The model edits a configuration made as a copy of another one.
        /// </summary>
        protected readonly bool isClone;

        /// <summary>
        /// Whether a page may switch the project to another build subsystem.
        /// </summary>
        protected bool supportsSubsystemChange = true;

        /// <summary>
        /// What the pages of the project share; made on the first page build.
        /// </summary>
        private PageHost activePageState;

        /// <summary>
        /// The icons of the page list, slot i holding the icon of page i.
        /// </summary>
        private readonly ImageList iconList = new ImageList();

        /// <summary>
        /// The selected page was edited since it was loaded, so it must be exported before its
        /// settings are read or another page is shown.
        /// </summary>
        private bool isInitialized;

        /// <summary>
        /// Depth of GetCurrentSettings exports in progress.
        /// </summary>
        private int exportDepth;

        /// <summary>
        /// Depth of page loads in progress; change events raised meanwhile are not edits.
        /// </summary>
        private int loadedPageCount;

        private ConfigExporter selectedPageItem;
        private bool unsaved;

        /// <summary>
        /// Opens the settings of one configuration for editing. The settings file is found (and
        /// read) right away; the pages are made when the page list is first shown. With a
        /// debugger setup only its pages are shown and the settings file is not written;
        /// previousSettings, when given, is the context the first page context is made from.
        /// </summary>
        public ProjectPropertiesEditModel(IProjectConfigurationView configuration, bool isClone, IWindowCloseRequest closeRequest, AlternateDebuggerSetup debuggerSetup, ProjectContext3 previousSettings)
        {
            project = configuration ?? throw new ArgumentNullException(nameof(configuration));
            this.isClone = isClone;
            windowCloseRequest = closeRequest;
            this.debuggerSetup = debuggerSetup;
            currentSettings = previousSettings;
            editContext = LookupSettingsFile(configuration);
            if (editContext.projectSettings != null)
                UpdateStoredConfigurationName(editContext.projectSettings);
        }

        /// <summary>
        /// The configuration whose settings are edited.
        /// </summary>
        public IProjectConfigurationView Configuration => project;

        public event PropertyChangedEventHandler PropertyChanged
        {
            add { propertyChangedHandler += value; }
            remove { propertyChangedHandler -= value; }
        }

        /// <summary>
        /// The settings were edited since they were last committed.
        /// </summary>
        public bool Unsaved
        {
            get { return unsaved; }
            private set
            {
                if (unsaved == value)
                    return;
                unsaved = value;
                propertyChangedHandler?.Invoke(this, new PropertyChangedEventArgs(nameof(Unsaved)));
            }
        }

        /// <summary>
        /// CommitChanges was called at least once.
        /// </summary>
        public bool SaveAttempted { get; private set; }

        /// <summary>
        /// Stores the name of the edited configuration in its settings, so the settings file says
        /// which configuration it belongs to.
        /// </summary>
        protected virtual void UpdateStoredConfigurationName(VisualGDBProjectSettings2 settings)
        {
            settings.ConfigurationName = project.Name;
        }

        /// <summary>
        /// Finds the page whose title is Title (the page selected before the list was rebuilt).
        /// </summary>
        private class PageSelector
        {
            public string Title;

            public bool Matches(IOnDemandPropertyPage page) => page != null && page.Text == Title;
        }

        /// <summary>
        /// Makes the model that edits a configuration cloned from this one.
        /// </summary>
        protected virtual ProjectPropertiesEditModel CreateModelForClonedConfiguration(IProjectConfigurationView configuration)
        {
            return new ProjectPropertiesEditModel(configuration, true, windowCloseRequest, debuggerSetup, null);
        }
    }
}
