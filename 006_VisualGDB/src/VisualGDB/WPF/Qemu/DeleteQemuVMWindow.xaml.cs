using System.Windows;
using VisualGDB.GUI.WPF;

namespace VisualGDB.WPF.Qemu
{
	/// <summary>
	/// Asks how a QEMU machine is to be removed: only from the list of known machines, or with
	/// its files.
	/// </summary>
	internal partial class DeleteQemuVMWindow : Window
	{
		public enum Result
		{
			Cancel,
			/// <summary>Forget the machine; its files stay.</summary>
			Remove,
			/// <summary>Forget the machine and delete its folder's files.</summary>
			Delete,
		}

		public DeleteQemuVMWindow(IQemuSnapshotManager vm)
		{
			InitializeComponent();
			txtQuestion.Text = "How do you want to remove the " + vm.Name + " virtual machine (" + vm.ConfigPath + ")?";
			AdvancedMessageBox.FixWindowParent(this);
		}

		/// <summary>The user's choice; closing the window or Cancel gives Result.Cancel.</summary>
		public static Result Run(IQemuSnapshotManager vm)
		{
			var wnd = new DeleteQemuVMWindow(vm);
			if (HostHelpers.ShowWindowDialog(wnd) != true)
				return Result.Cancel;
			return wnd.rbDelete.IsChecked == true ? Result.Delete : Result.Remove;
		}

		void OK_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
		}
	}
}
