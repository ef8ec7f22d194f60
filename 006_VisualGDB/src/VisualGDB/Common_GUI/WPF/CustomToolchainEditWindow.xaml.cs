/*
 * Modal dialog for editing a toolchain definition. The constructor passes the toolchain, the
 * remote host and whether the ID may be edited to the embedded editor, and registers a remote
 * file-system accessor in the window resources. OK refuses to close until a unique ID is entered,
 * then closes with a true result; Cancel closes with false.
 */
using System.Windows;
using ZalmeZa.Commands;
using VisualGDB.GUI.WPF;
using VisualGDB.Wizard.Toolchains;

namespace VisualGDB.Common_GUI.WPF
{
    /// <summary>
    /// Interaction logic for CustomToolchainEditWindow.xaml
    /// </summary>
    public partial class CustomToolchainEditWindow : Window
    {
        public CustomToolchainEditWindow(ToolchainDefinition toolchain, RemoteHostSettings remoteHost, bool allowEditingID)
        {
            InitializeComponent();
            AdvancedMessageBox.FixWindowParent(this);
            // A null toolchain throws here, after InitializeComponent but before any editor
            // property is set.
            editor.MutableToolchain = toolchain ?? throw new System.ArgumentNullException(nameof(toolchain));
            editor.RemoteHost = remoteHost;
            editor.ToolchainIDIsReadOnly = !allowEditingID;
            RemoteFSAccessor.RegisterFSAccessor(Resources, remoteHost, null);
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(editor.MutableToolchain.UniqueID))
            {
                MessageDialogs.ShowError("Please enter a unique toolchain ID that will be used to identify this toolchain on multiple computers.");
                return;
            }

            // An empty CMake string is turned into null, so a cleared field is stored as unset
            // rather than as an empty value.
            if (editor.MutableToolchain.CMake == "")
                editor.MutableToolchain.CMake = null;

            // Setting DialogResult closes the modal window and makes ShowDialog return true. The
            // earlier return leaves the window open instead.
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
