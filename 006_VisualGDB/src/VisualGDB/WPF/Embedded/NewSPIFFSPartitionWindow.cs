/*
 * A modal dialog that collects settings for a new SPIFFS data partition: the image directory (by
 * default "spiffs_image" under the project), the partition name, the size as text and an
 * auto-program flag. Run shows the dialog and throws OperationCanceledException unless it is
 * confirmed. It then turns the controller's fields into a Result, parsing the size text into
 * bytes. OKClicked refuses an unparsable size and keeps the window open, so the parse in Run
 * normally succeeds.
 */
using System;
using System.IO;
using System.Windows;
using VelmeNex.WPF.Basics;
using VisualGDB;
using VisualGDB.Common_GUI;
using static VisualGDB.Common_GUI.WPF.OKCancelBar;
using VisualGDB.GUI.WPF;
using MeldeTia.Tools;
using System.Windows.Controls;
using MeldeTia.Threading;

namespace VisualGDB.WPF.Embedded
{
	internal partial class NewSPIFFSPartitionWindow : Window
	{
		public NewSPIFFSPartitionWindow(Parameters parameters)
		{
			Controller = new NewSPIFFSPartitionWindow.ControllerImpl(parameters);
			InitializeComponent();
			AdvancedMessageBox.FixWindowParent(this);

			CommonGUIPreferences.ManageWindowLocation(this, PreferenceKeys.WindowKeys.NewStorageWindowLocation, WindowLocationKeys.Collapsed);
		}

		public struct Result
		{
			public string TargetDirectory;
			public string Name;
			public ulong Size;
			public bool AutoProgram;

			/// <summary>
			/// Builds a partition table row of type "data", subtype "spiffs". TargetDirectory and
			/// AutoProgram are not carried into it.
			/// </summary>
			internal PartitionTable.CsvPartitionEntry ToEntry()
			{
				return new PartitionTable.CsvPartitionEntry
				{
					Name = Name,
					Size = (int)Size,
					Type = "data",
					Subtype = "spiffs"
				};
			}
		}

		public class ControllerImpl : NotifyPropertyChangedImpl
		{
			private string _Directory;
			private string _Name = "storage";
			/// <summary>
			/// Kept as text, such as "1M", and parsed with TryParseByteSize only when the dialog is
			/// confirmed.
			/// </summary>
			private string _Size = "1M";
			bool _ProgramAutomatically = true;

			public ControllerImpl(NewSPIFFSPartitionWindow.Parameters parameters)
			{
				Directory = PathUtils.Combine(parameters.ProjectDir, "spiffs_image");
			}

			public string Directory { get => _Directory; set { _Directory = value; OnPropertyChanged(nameof(Directory)); } }
			public string Name { get => _Name; set { _Name = value; OnPropertyChanged(nameof(Name)); } }
			public string Size { get => _Size; set { _Size = value; OnPropertyChanged(nameof(Size)); } }
			public bool ProgramAutomatically { get => _ProgramAutomatically; set { _ProgramAutomatically = value; OnPropertyChanged(nameof(ProgramAutomatically)); } }
		}
		public ControllerImpl Controller { get; }

		public struct Parameters
		{
			public string ProjectDir;
		}

		public static Result Run(string projectDir)
		{
			var wnd = new NewSPIFFSPartitionWindow(new Parameters { ProjectDir = projectDir });
			if (HostHelpers.ShowWindowDialog(wnd) != true)
				throw new OperationCanceledException();

			var rs = new Result();
			rs.TargetDirectory = wnd.Controller.Directory;
			rs.Name = wnd.Controller.Name;
			// Returns null for text that is not a byte size, which is reported as an invalid size.
			var size = wnd.Controller.Size.TryParseByteSize();
			if (size == null)
				throw new Exception("Invalid partition size");
			rs.Size = size.Value;
			rs.AutoProgram = wnd.Controller.ProgramAutomatically;
			return rs;
		}


		private void OKClicked(object sender, CancellableEventArgs e)
		{
			if (Controller.Size.TryParseByteSize() == null)
			{
				MessageDialogs.ShowError("Invalid partition size");
				e.Cancel = true;
			}
		}
	}
}
