/*
 * Provides a wizard page where the user chooses between creating a new project and importing one
 * from an existing folder. The page builds a ControllerImpl and uses it as its data context. The
 * controller holds the choice, the import folder and the relocation flag. Before the page
 * advances, it checks that the folder contains the marker file named by ImportedProjectCheckFile,
 * which is CMakeLists.txt unless the caller passes another name. Export then copies the choice
 * into a ProjectState2, and FileSelector_MapPath converts between the file the browse dialog
 * returns and the folder kept in ImportedProject.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using Dravidor;
using VelmeNex.WPF.FilesAndLists;
using VisualGDB.WPF.Wizards.Controls;

namespace VisualGDB.WPF.Wizards.Common
{
    /// <summary>
    /// Interaction logic for SimpleNewProjectTypePage.xaml
    /// </summary>
    internal partial class SimpleNewProjectTypePage : UserControl
    {
        public ControllerImpl Controller { get; }

        public SimpleNewProjectTypePage(CommonTools checkedTools, string importedProjectCheckFile = "CMakeLists.txt", FrameworkElement hintControl = null)
        {
            this.InitializeComponent();
            this.DataContext = Controller = new ControllerImpl(this, checkedTools, importedProjectCheckFile, hintControl);
        }

        public class ControllerImpl : WPFWizardPageController
        {
            public readonly string ImportedProjectCheckFile;
            /// <summary>
            /// Open-file dialog filter whose caption and pattern are both the marker name, e.g.
            /// "CMakeLists.txt|CMakeLists.txt", so browsing offers only that file.
            /// </summary>
            public string ImportFilter => ImportedProjectCheckFile + "|" + ImportedProjectCheckFile;
            public ControllerImpl(UIElement control, CommonTools checkedTools, string importedProjectCheckFile, FrameworkElement hintControl) : base(control, "Project Type")
            {
                CommonTools = checkedTools;
                ImportedProjectCheckFile = importedProjectCheckFile;
                Hint = hintControl;
            }

            public CommonTools CommonTools { get; }
            public FrameworkElement Hint { get; }

            /// <summary>
            /// A new project is the initial selection; _ExistingProject starts false.
            /// </summary>
            private bool _NewProject = true;

            /// <summary>
            /// Checks the folder only when importing. An empty path fails first; otherwise the
            /// folder must contain the marker file, e.g. C:\src\app with the default name tests
            /// C:\src\app\CMakeLists.txt. Creating a new project defers straight to the base
            /// checks.
            /// </summary>
            public override string CheckInputsAndReturnErrorIfAny()
            {
                if (ExistingProject)
                {
                    if (string.IsNullOrEmpty(ImportedProject))
                        return "Please specify the project to import";
                    if (!File.Exists(ImportedProject + "\\" + ImportedProjectCheckFile))
                        return "Missing " + ImportedProject + "\\" + ImportedProjectCheckFile;
                }

                return base.CheckInputsAndReturnErrorIfAny();
            }

            public override void PreparePage(PageBase.ActivationMode activationMode)
            {
                base.PreparePage(activationMode);
            }

            public override void CommitPage(PageBase.CommitMode commitMode)
            {
                base.CommitPage(commitMode);
            }

            /// <summary>
            /// Changing this raises the page-visibility event, while ExistingProject and
            /// ImportedProject raise the inputs-valid event because CheckInputsAndReturnErrorIfAny
            /// reads them.
            /// </summary>
            public bool NewProject
            {
                get { return _NewProject; }
                set
                {
                    _NewProject = value;
                    OnPropertyChanged(nameof(NewProject));
                    RaiseUpdatePageVisibilityEvent();
                }
            }

            private bool _ExistingProject;

            public bool ExistingProject
            {
                get { return _ExistingProject; }
                set
                {
                    _ExistingProject = value;
                    OnPropertyChanged(nameof(ExistingProject));
                    RaiseInputsValidChangedEvent();
                }
            }

            private string _ImportedProject;

            public string ImportedProject
            {
                get { return _ImportedProject; }
                set
                {
                    _ImportedProject = value;
                    OnPropertyChanged(nameof(ImportedProject));
                    RaiseInputsValidChangedEvent();
                }
            }

            /// <summary>
            /// Read only by Export when importing; it plays no part in validation, so no validity
            /// event is raised.
            /// </summary>
            private bool _RelocateImportedProject;

            public bool RelocateImportedProject
            {
                get { return _RelocateImportedProject; }
                set
                {
                    _RelocateImportedProject = value;
                    OnPropertyChanged(nameof(RelocateImportedProject));
                }
            }

            /// <summary>
            /// When importing, VSProjectDirectory becomes the imported folder itself if
            /// RelocateImportedProject is set, and the caller's projectDir otherwise. When
            /// creating, ImportedProjectLocation is cleared and VSProjectDirectory is left
            /// untouched.
            /// </summary>
            public void Export(ProjectState2 stateObject, string projectDir)
            {
                if (ExistingProject)
                {
                    stateObject.SourceMode = ProjectSourceKind.ImportProject;
                    stateObject.ImportedProjectLocation = ImportedProject;
                    if (RelocateImportedProject)
                    {
                        stateObject.VSProjectDirectory = stateObject.ImportedProjectLocation;
                    }
                    else
                    {
                        stateObject.VSProjectDirectory = projectDir;
                    }
                }
                else
                {
                    stateObject.SourceMode = ProjectSourceKind.CreateProject;
                    stateObject.ImportedProjectLocation = null;
                }
            }
        }

        /// <summary>
        /// From the browse dialog to the text box only the directory is kept, e.g.
        /// C:\src\app\CMakeLists.txt becomes C:\src\app. The other direction appends the marker
        /// name again; an empty path stays empty.
        /// </summary>
        private void FileSelector_MapPath(object sender, MapPathEventArgs e)
        {
            if (e.Direction == PathMapDirection.BrowseToTextBox)
            {
                try
                {
                    // If GetDirectoryName throws on a malformed path, the exception is swallowed
                    // and e.Path keeps the browsed value.
                    e.Path = Path.GetDirectoryName(e.Path);
                }
                catch
                {
                }
            }
            else if (!string.IsNullOrEmpty(e.Path))
                e.Path += "\\" + Controller.ImportedProjectCheckFile;
        }
    }
}
