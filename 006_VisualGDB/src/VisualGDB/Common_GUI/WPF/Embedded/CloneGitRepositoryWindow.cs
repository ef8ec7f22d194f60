/*
 * Shows a dialog that clones a Git repository into a new subfolder of a base folder. Run seeds the
 * base folder, shows the window, and returns FinalFolder on OK or null otherwise. The OK handler
 * calls Complete, which checks the input, locates git, creates the target folder and runs the
 * clone there; any exception keeps the dialog open.
 */
using System;
using System.IO;
using VelmeNex.WPF.Basics;
using ZalmeZa.Commands;
using VisualGDB.GUI.WPF;
using MeldeTia.Tools;

namespace VisualGDB.Common_GUI.WPF.Embedded
{
    public partial class CloneGitRepositoryWindow
    {

        public readonly ControllerImpl Controller;

        public CloneGitRepositoryWindow()
        {
            InitializeComponent();
            DataContext = Controller = new ControllerImpl();
            AdvancedMessageBox.FixWindowParent(this);
        }

        private void OKCancelBar_OKClicked(object sender, OKCancelBar.CancellableEventArgs e)
        {
            try
            {
                Controller.Complete();
            }
            catch (Exception ex)
            {
                MessageDialogs.HandleException(ex);
                e.Cancel = true;
            }
        }

        public static string Run(string baseDir)
        {
            var wnd = new CloneGitRepositoryWindow();
            wnd.Controller.BaseFolder = baseDir;
            if (HostHelpers.ShowWindowDialog(wnd) == true)
                return wnd.Controller.FinalFolder;

            return null;
        }

        public class ControllerImpl : NotifyPropertyChangedImpl
        {
            public string URL
            {
                get => _URL;
                set
                {
                    _URL = value;
                    OnPropertyChanged(nameof(URL));
                }
            }

            public string BaseFolder
            {
                get => _BaseFolder;
                set
                {
                    _BaseFolder = value;
                    OnPropertyChanged(nameof(BaseFolder));
                }
            }

            /// <summary>
            /// Set only after the clone command returns without throwing, so it stays null until
            /// Complete succeeds.
            /// </summary>
            public string FinalFolder { get; private set; }

            private string _URL, _BaseFolder;

            internal void Complete()
            {
                if (string.IsNullOrEmpty(URL))
                    throw new Exception("Please specify the URL to clone");

                if(string.IsNullOrEmpty(BaseFolder))
                    throw new Exception("Please specify the base folder");

                // If no git executable is found, OperationCanceledException aborts Complete; the
                // OK handler passes it to HandleException and keeps the dialog open.
                var gitTool = GitProgressReporter.FindGitExecutable(GitProgressReporter.MissingGitBehavior.Locate) ?? throw new OperationCanceledException();

                // The target folder is named after the repository as derived from the URL, and is
                // placed inside BaseFolder.
                var folderBaseName = PathHelper.GetRepositoryNameFromURL(URL);
                var outputDirectory = PathUtils.Combine(BaseFolder, folderBaseName);
                Directory.CreateDirectory(outputDirectory);
                // The clone runs inside the new folder with "." as its destination, so the
                // repository contents land directly in outputDirectory; "--" keeps git from
                // reading the URL as an option.
                ProcessTaskRunner.RunCommandWithProgress(new CommandLineAction() { Command = gitTool, Arguments = "clone -- \"" + URL + "\" .", WorkingDirectory = outputDirectory }, "Cloning " + folderBaseName + "...", "Failed to clone " + folderBaseName, null);
                FinalFolder = outputDirectory;
            }
        }
    }
}
