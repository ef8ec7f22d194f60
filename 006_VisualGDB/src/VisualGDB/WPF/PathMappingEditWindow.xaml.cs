/*
 * Hosts a source-directory mapping editor in a window, putting a remote file-system accessor and
 * the project context provider in its resources; Mapping reads and writes the editor's own
 * mapping.
 */
using ZalmeZa.Commands;
using System.Windows;
using System.Windows.Controls;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.GUI.WPF;
using VisualGDB.WPF;
using VisualGDBProjectHelpers;

namespace VisualGDB.WPF
{
	/// <summary>
	/// Interaction logic for PathMappingEditWindow.xaml
	/// </summary>
	partial class PathMappingEditWindow : System.Windows.Window
	{
		public PathMappingEditWindow(ManagedToolchain toolchain, IProjectContextSource ctxProvider, RemoteHostSettings host = null)
		{
			InitializeComponent();
			AdvancedMessageBox.FixWindowParent(this);
			RemoteFSAccessor.RegisterFSAccessor(Resources, host, null);

			Resources["DravidorProjectContextProvider"] = ctxProvider;


			// The null-conditional chain leaves the toolchain mapping null when there is no
			// toolchain or no computed toolchain.
			editor.MappingFromToolchain = toolchain?.ComputedToolchain?.SourceDirMapping;
			Mapping = new SourceDirMapping();
		}

		public SourceDirMapping Mapping
		{
			get { return editor.Mapping; }
			set { editor.Mapping = value; }
		}
	}
}
