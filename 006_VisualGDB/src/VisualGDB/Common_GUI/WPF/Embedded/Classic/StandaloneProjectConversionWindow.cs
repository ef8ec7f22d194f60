using VelmeNex.WPF.Basics;

namespace VisualGDB.Common_GUI.WPF.Embedded.Classic

{
	partial class StandaloneProjectConversionWindow : System.Windows.Window
	{
		public StandaloneProjectConversionWindow()
		{
			Controller = new ControllerImpl();
			InitializeComponent();
			VisualGDB.GUI.WPF.AdvancedMessageBox.FixWindowParent(this);
		}

		public class ControllerImpl : NotifyPropertyChangedImpl
		{
			public bool CopyFiles
			{
				get => _CopyFiles;
				set { _CopyFiles = value; OnPropertyChanged(nameof(CopyFiles)); OnPropertyChanged(nameof(RemoveReferences)); }
			}

			public bool RemoveReferences
			{
				get => !CopyFiles;
				set => CopyFiles = !value;
			}

			bool _CopyFiles = true;

			public string BSPSubdirectory
			{
				get => _BSPSubdirectory;
				set { _BSPSubdirectory = value; OnPropertyChanged(nameof(BSPSubdirectory)); }
			}

			string _BSPSubdirectory = "BSP";

			bool _SpecificBSPMode;
			public bool SpecificBSPMode
			{
				get => _SpecificBSPMode;
				set { _SpecificBSPMode = value; OnPropertyChanged(nameof(SpecificBSPMode)); }
			}
		}

		public ControllerImpl Controller { get; }

		private void OKCancelBar_OKClicked(object sender, OKCancelBar.CancellableEventArgs e)
		{
		}

		public struct Parameters
		{
			public bool CopyFiles;
			public string BSPSubdirectory;
		}

		public static Parameters Run(string defaultFolderName = null)
		{
			var dlg = new StandaloneProjectConversionWindow();
			if (!string.IsNullOrEmpty(defaultFolderName))
				dlg.Controller.BSPSubdirectory = defaultFolderName;
			if (HostHelpers.ShowWindowDialog(dlg) != true)
				throw new System.OperationCanceledException();
			return new Parameters { CopyFiles = dlg.Controller.CopyFiles, BSPSubdirectory = dlg.Controller.BSPSubdirectory };
		}
	}
}
