using System;
using System.Windows;
using VelmeNex.WPF.Basics;
using VisualGDB;
using VisualGDB.Common_GUI;
using static VisualGDB.Common_GUI.WPF.OKCancelBar;
using VisualGDB.GUI.WPF;
using MeldeTia.Tools;

namespace VisualGDB.WPF.Embedded
{
	/// <summary>
	/// Asks for a new entry of a custom ESP-IDF partition table: its name, type (app or data),
	/// subtype, size and, optionally, its offset (empty lets the partition tool place it).
	/// </summary>
	internal partial class NewIDFPartitionWindow : Window
	{
		public NewIDFPartitionWindow()
		{
			Controller = new ControllerImpl();
			InitializeComponent();
			AdvancedMessageBox.FixWindowParent(this);

			CommonGUIPreferences.ManageWindowLocation(this, PreferenceKeys.WindowKeys.NewStorageWindowLocation, WindowLocationKeys.Collapsed);
		}

		public class ControllerImpl : NotifyPropertyChangedImpl
		{
			/// <summary>The subtypes the ESP-IDF partition tool knows for app partitions.</summary>
			static readonly string[] AppSubtypes = { "factory", "test", "ota_0", "ota_1", "ota_2", "ota_3" };
			/// <summary>The subtypes the ESP-IDF partition tool knows for data partitions.</summary>
			static readonly string[] DataSubtypes = { "nvs", "phy", "ota", "coredump", "nvs_keys", "efuse", "fat", "spiffs" };

			string _Name = "partition";
			string _Type = "data";
			string _Subtype = "nvs";
			string _Size = "64K";
			string _Offset = "";

			public string[] Types => new[] { "app", "data" };

			/// <summary>The usual subtypes of the chosen type; any other subtype may be typed in.</summary>
			public string[] Subtypes => _Type == "app" ? AppSubtypes : DataSubtypes;

			public string Name { get => _Name; set { _Name = value; OnPropertyChanged(nameof(Name)); } }

			/// <summary>Switching the type picks the first usual subtype of the new type.</summary>
			public string Type
			{
				get => _Type;
				set
				{
					if (_Type == value)
						return;
					_Type = value;
					OnPropertyChanged(nameof(Type));
					OnPropertyChanged(nameof(Subtypes));
					Subtype = Subtypes[0];
				}
			}

			public string Subtype { get => _Subtype; set { _Subtype = value; OnPropertyChanged(nameof(Subtype)); } }
			public string Size { get => _Size; set { _Size = value; OnPropertyChanged(nameof(Size)); } }
			public string Offset { get => _Offset; set { _Offset = value; OnPropertyChanged(nameof(Offset)); } }

			/// <summary>Why the entered values can't make an entry; null when they can.</summary>
			public string Validate()
			{
				if (string.IsNullOrWhiteSpace(Name))
					return "Please enter the partition name";
				if (Name.Trim().Length > 15)
					return "Partition names are limited to 15 characters";
				if (Name.IndexOf(',') >= 0 || (Subtype ?? "").IndexOf(',') >= 0)
					return "Partition names and subtypes can't contain commas";
				if (string.IsNullOrWhiteSpace(Subtype))
					return "Please enter the partition subtype";
				ulong? size = Size.TryParseByteSize();
				if (size == null || size.Value == 0 || size.Value > int.MaxValue)
					return "Invalid partition size";
				if (!string.IsNullOrWhiteSpace(Offset))
				{
					ulong? offset = Offset.TryParseByteSize();
					if (offset == null || offset.Value > int.MaxValue)
						return "Invalid partition offset";
				}
				return null;
			}

			internal PartitionTable.CsvPartitionEntry ToEntry()
			{
				return new PartitionTable.CsvPartitionEntry
				{
					IsValid = true,
					Name = Name.Trim(),
					Type = Type,
					Subtype = Subtype.Trim(),
					Size = (int)Size.TryParseByteSize().Value,
					Offset = string.IsNullOrWhiteSpace(Offset) ? (int?)null : (int)Offset.TryParseByteSize().Value,
					Flags = ""
				};
			}
		}

		public ControllerImpl Controller { get; }

		/// <summary>
		/// The entry the user described. Throws OperationCanceledException when the dialog is not
		/// confirmed.
		/// </summary>
		public static PartitionTable.CsvPartitionEntry Run()
		{
			var wnd = new NewIDFPartitionWindow();
			if (HostHelpers.ShowWindowDialog(wnd) != true)
				throw new OperationCanceledException();
			return wnd.Controller.ToEntry();
		}

		/// <summary>Keeps the dialog open while the values can't make an entry.</summary>
		private void OKClicked(object sender, CancellableEventArgs e)
		{
			string error = Controller.Validate();
			if (error != null)
			{
				MessageDialogs.ShowError(error);
				e.Cancel = true;
			}
		}
	}
}
