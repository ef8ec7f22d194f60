/*
 * Asks the user to describe a new resource folder for a CMake project and returns it, or null when
 * the dialog is not accepted. Run seeds a ResourceDirectoryReference with defaults and binds it as
 * the window's DataContext. It then registers a remote file-system accessor, a persistent
 * directory manager and a path transformer in the window's Resources before showing the dialog
 * modally.
 */
using ZalmeZa.Commands;
using VelmeNex.WPF.FilesAndLists;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.Core;
using VisualGDB.Core.CMakeClient;
using VisualGDB.GUI.WPF;
using VisualGDB.WPF.CMake;

namespace VisualGDB.WPF.CMake
{
    /// <summary>
    /// Interaction logic for NewResourceFolderWindow.xaml
    /// </summary>
    public partial class NewResourceFolderWindow : Window
    {
        public NewResourceFolderWindow()
        {
            InitializeComponent();
            AdvancedMessageBox.FixWindowParent(this);
        }

        public static ResourceDirectoryReference Run(RemoteHostSettings buildHost, string sourceDirectory)
        {
            var r = new ResourceDirectoryReference() { FileMasks = "*", RelativePath = ".", Name = "Resources", IncludeSubdirectories = true };
            var wnd = new NewResourceFolderWindow() { DataContext = r };
            RemoteFSAccessor.RegisterFSAccessor(wnd.Resources, buildHost, null);
            FixedPersistentDirectoryManager.Register(wnd.Resources, sourceDirectory);
            wnd.Resources[ModelTransformerKeys.DefaultPathTransformer] = new ProjectPathTransformer(sourceDirectory, true);
            
            // Comparing with true treats both a false and a null dialog result as cancelled.
            if (true == HostHelpers.ShowWindowDialog(wnd))
                return r;
            return null;
        }
    }
}
