/*
 * Provides a wizard page for the reverse lookup, where the user picks the local file that
 * corresponds to a given target path. Initialize fills LocalFiles with the candidates and
 * preselects the first one. The user may add another file through an open-file dialog. The page
 * reports an error while SelectedFile is null or empty.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using Dravidor;
using MeldeTia.Tools;

namespace VisualGDB.WPF.Wizards.PathRepair
{
    /// <summary>
    /// Interaction logic for TargetLocalFileSelectionPage.xaml
    /// </summary>
    internal partial class TargetLocalFileSelectionPage : UserControl
    {
        public ControllerImpl Controller { get; }

        public TargetLocalFileSelectionPage()
        {
            Controller = new ControllerImpl(this);
            this.InitializeComponent();
        }

        public class ControllerImpl : WPFWizardPageController
        {
            public ObservableCollection<string> LocalFiles { get; } = new ObservableCollection<string>();

            public ControllerImpl(UIElement control) : base(control, "Target Path")
            {
            }

            private string _TargetPath;

            public string TargetPath
            {
                get { return _TargetPath; }
                set
                {
                    _TargetPath = value;
                    OnPropertyChanged(nameof(TargetPath));
                }
            }

            private string _SelectedFile;

            public string SelectedFile
            {
                get { return _SelectedFile; }
                set
                {
                    _SelectedFile = value;
                    OnPropertyChanged(nameof(SelectedFile));
                    RaiseInputsValidChangedEvent();
                }
            }

            public override string CheckInputsAndReturnErrorIfAny()
            {
                if (string.IsNullOrEmpty(SelectedFile))
                    return "Please select a valid file";
                return base.CheckInputsAndReturnErrorIfAny();
            }

            /// <summary>
            /// Replaces any earlier candidates. An empty sequence leaves SelectedFile null, so the
            /// page stays invalid until a file is located manually.
            /// </summary>
            public void Initialize(string targetPath, IEnumerable<string> localFiles)
            {
                TargetPath = targetPath;
                LocalFiles.Clear();
                foreach (var f in localFiles)
                    LocalFiles.Add(f);
                SelectedFile = LocalFiles.FirstOrDefault();
            }

            /// <summary>
            /// The filter admits only files with the target's name, e.g. /usr/src/app/main.c gives
            /// "main.c|main.c". A chosen file is appended even if already listed and becomes the
            /// selection; cancelling changes nothing.
            /// </summary>
            public void LocateFileManually()
            {
                var name = PathHelper.GetFileName(TargetPath);
                var dlg = new OpenFileDialog {Filter = $"{name}|{name}"};
                if (dlg.ShowDialog() == true)
                {
                    LocalFiles.Add(dlg.FileName);
                    SelectedFile = LocalFiles.Last();
                }
            }

            internal void HandleDoubleClick()
            {
                RequestNextOrFinish();
            }
        }

        private void OpenFile_Click(object sender, RoutedEventArgs e)
        {
            // Errors from the dialog are reported through MessageDialogs.HandleException instead
            // of escaping the click handler.
            try
            {
                Controller.LocateFileManually();
            }
            catch (Exception ex)
            {
                MessageDialogs.HandleException(ex);
            }
        }

        private void ListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            Controller.HandleDoubleClick();
        }
    }
}
