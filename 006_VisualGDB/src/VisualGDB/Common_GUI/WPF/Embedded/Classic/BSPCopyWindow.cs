/*
 * Shows a modal prompt for a folder: Run seeds the controller with the given folder, shows the
 * window and returns the folder as the user left it. Cancelling throws OperationCanceledException
 * rather than returning null, so callers need no null check.
 */
using VelmeNex.WPF.Basics;
using VelmeNex.WPF.FilesAndLists;
using System;
using VisualGDB.GUI.WPF;

namespace VisualGDB.Common_GUI.WPF.Embedded.Classic
{
    /// <summary>
    /// Interaction logic for BSPCopyWindow.xaml
    /// </summary>
    partial class BSPCopyWindow
    {
        public ControllerImpl Controller { get; }

        public BSPCopyWindow(string folder)
        {
            Controller = new ControllerImpl(folder);
            InitializeComponent();
            AdvancedMessageBox.FixWindowParent(this);
        }

        public class ControllerImpl : NotifyPropertyChangedImpl
        {
            private string _Folder;

            public ControllerImpl(string folder)
            {
                _Folder = folder;
            }

            public string Folder
            {
                get
                {
                    return _Folder;
                }
                set
                {
                    _Folder = value;
                    OnPropertyChanged(nameof(Folder));
                }
            }
        }

        public static string Run(string folder)
        {
            var wnd = new BSPCopyWindow(folder);
            if (HostHelpers.ShowWindowDialog(wnd) != true)
                throw new OperationCanceledException();

            // May be the input folder unchanged if the user accepted it without editing.
            return wnd.Controller.Folder;
        }
    }
}
