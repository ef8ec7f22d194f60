/*
 * Lets the user choose which Arduino boards a project supports. Boards are shown under an "All
 * Boards" category plus one category per installed platform. The controller scans on a background
 * thread when it is constructed and again after more platforms are downloaded. When IsScanning
 * turns false, ScanningComplete fires and the window focuses the filter box. A board starts
 * checked when its FQN matches a board ID in any project configuration. GetChangedBoards returns
 * the boards whose check state was toggled. Changing Filter or SelectedCategory recomputes
 * FilteredPlatforms.
 */
using BSPEngine;
using MeldeTia.Tools;
using GalleRio;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using VelmeNex.WPF.Basics;
using VisualGDB.Utils;
using VisualGDBExtensibility;

namespace VisualGDB.Common_GUI.WPF
{
	/// <summary>
	/// Interaction logic for ArduinoPlatformsWindow.xaml
	/// </summary>
	internal partial class ArduinoPlatformsWindow : Window
	{
		public readonly ControllerImpl Controller;

		public ArduinoPlatformsWindow(ArduinoProject2 prj)
		{
			InitializeComponent();
			DataContext = Controller = new ControllerImpl(prj);
			Controller.ScanningComplete += Controller_ScanningComplete;
			VisualGDB.GUI.WPF.AdvancedMessageBox.FixWindowParent(this);
		}
		/// <summary>
		/// Focus filtering text box on ready
		/// </summary>
		private void Controller_ScanningComplete(object sender, EventArgs e)
		{
			// ScanningComplete is raised on the scanning thread. The focus change is therefore
			// marshalled to the UI thread and deferred to ContextIdle, after bindings and layout
			// have settled.
			Dispatcher.BeginInvoke(new ThreadStart(() => {
				System.Windows.Input.FocusManager.SetFocusedElement(this, txtName);
				Keyboard.Focus(txtName);
			}), System.Windows.Threading.DispatcherPriority.ContextIdle);
		}

		private void Download_Click(object sender, RoutedEventArgs e)
		{
			Controller.DownloadMorePlatforms();
		}

		private void OKClick(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
		}

		private void Cancel_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = false;
		}

		public partial class ControllerImpl : NotifyPropertyChangedImpl
		{
			bool _IsScanning;

			public bool IsScanning
			{
				get { return _IsScanning; }
				// ScanningComplete fires on whichever thread clears the flag, which is normally
				// the scanning thread's finally block.
				set { _IsScanning = value; OnPropertyChanged("IsScanning"); if (!value) ScanningComplete?.Invoke(this, EventArgs.Empty); }
			}

			public event EventHandler ScanningComplete;

			public BoardWrapper[] GetChangedBoards()

			{
				// Only the first category is consulted because "All Boards" holds every board.
				// Before a scan has finished, the result is an empty array.
				return Categories?.FirstOrDefault()?.AllBoards.Where(b => b.InitiallyChecked != b.IsChecked).ToArray() ?? new BoardWrapper[0];
			}

			public ControllerImpl(ArduinoProject2 prj)
			{
				// The backing field is set directly, so no notification or event fires before the
				// window has subscribed.
				_IsScanning = true;
				_Project = prj;
				new Thread(ScanningThreadBody).Start();
			}

			void ScanningThreadBody()
			{
				try
				{
					var r = new List<CategoryWrapper>
					{
						new CategoryWrapper("All Boards")
					};
					// Collects the board ID of every configuration that uses the Arduino build
					// extension. Configurations with another extension, or with a null ID, are
					// skipped.
					var supportedPlatforms =
						_Project.ProjectSettings2.Configurations.Select(c => (c.BuildSettingsExtension as ExternalProjectSubsystems.Embedded.Arduino.ArduinoBuildSubsystemSettingsExtension)?.BoardID).WhereNotNull().ToHashSet();

					using (var context = _Project.CreateProjectInfo())
					{
						var collection = new ArduinoBoardIndex(context.CommandTransformer, ArduinoSettingsProvider.GetGlobalSettings());
						foreach (var kv in collection.Platforms)
						{
							var boards = kv.Value.Boards.Select(b => new BoardWrapper(kv.Value, b, supportedPlatforms)).ToArray();
							// The same BoardWrapper instances go into "All Boards" and into their
							// platform's category, so checking a board in one view also checks it
							// in the other.
							r[0].HandleBoards(boards);
							r.Add(new CategoryWrapper(kv.Value.Name, boards));
						}
					}

					// These setters run on the scanning thread. Each new scan replaces every
					// category, selects "All Boards" again and reapplies the current filter.
					Categories = r.ToArray();
					SelectedCategory = r[0];
					ApplyFilter();
				}
				catch (Exception ex)
				{
					HostHelpers.TryBeginInvoke(() =>
					{
						MessageDialogs.HandleException(ex);
					}, false);
				}
				finally
				{
					// The flag is cleared in finally, so ScanningComplete fires and the busy state
					// ends even when scanning fails.
					IsScanning = false;
				}
			}

			void ApplyFilter()
			{
				// Yields null when no category is selected.
				FilteredPlatforms = SelectedCategory?.AllBoards?.Where(b => b.MatchesFilter(_Filter))?.ToArray(); ;
			}

			public void DownloadMorePlatforms()
			{
				HostHelpers.ShowWindowDialog(new VisualGDB.GUI.WPF.PackageManagerWindow(null, FixedPackageFilter.ArduinoPlatforms, ToolchainType.Unknown));
				// The rescan builds new wrappers whose check states come from the project settings
				// again, so toggles made before downloading are lost.
				IsScanning = true;
				new Thread(ScanningThreadBody).Start();
			}

			public string Filter
			{
				get { return _Filter; }
				set { _Filter = value; OnPropertyChanged("Filter"); ApplyFilter(); }
			}

			public CategoryWrapper[] Categories
			{
				get { return _Categories; }
				set { _Categories = value; OnPropertyChanged("Categories"); }
			}

			public CategoryWrapper SelectedCategory
			{
				get { return _SelectedCategory; }
				set { _SelectedCategory = value; OnPropertyChanged("SelectedCategory"); ApplyFilter(); }
			}

			public BoardWrapper[] FilteredPlatforms
			{
				get { return _FilteredPlatforms; }
				set { _FilteredPlatforms = value; OnPropertyChanged("FilteredPlatforms"); }
			}

			public BoardWrapper SelectedPlatform
			{
				get { return _SelectedPlatform; }
				set { _SelectedPlatform = value; OnPropertyChanged("SelectedPlatform"); }
			}

			readonly ArduinoProject2 _Project;
			string _Filter;
			CategoryWrapper[] _Categories;
			CategoryWrapper _SelectedCategory;

			BoardWrapper[] _FilteredPlatforms;
			BoardWrapper _SelectedPlatform;

			public class BoardWrapper : NotifyPropertyChangedImpl
			{
				public ArduinoBoardIndex.ArduinoBoard2 Board;
				public ArduinoBoardIndex.ArduinoPlatform2 Platform;
				public readonly bool InitiallyChecked;

				public string Name => Board.Name;
				/// <summary>
				/// Joins the upper-cased MCU name and any parsable size limits with ", ". For
				/// example, MCU "atmega328p" plus a code size gives "ATMEGA328P, max. code size:
				/// …". When none of these properties is present, the text says no details were
				/// specified.
				/// </summary>
				public string Details
				{
					get
					{
						var r = "";
						if (Board.Properties.TryGetValue("build.mcu", out var v))
							r += v.ToUpper();
						if (Board.Properties.TryGetValue("upload.maximum_size", out v) && int.TryParse(v, out var size))
						{
							if (r != "")
								r += ", ";
							r += "max. code size: " + SizeFormatter.FormatSize(size, false);
						}
						if (Board.Properties.TryGetValue("upload.maximumdata__size", out v) && int.TryParse(v, out var sizeram))
						{
							if (r != "")
								r += ", ";
							r += "max. data size: " + SizeFormatter.FormatSize(sizeram, false);
						}
						if (r == "")
							r = "No details specified";
						return r;
					}
				}
				public bool IsChecked { get { return _IsChecked; } set { _IsChecked = value; OnPropertyChanged("IsChecked"); } }
				/// <summary>
				/// This is the form compared against the configurations' board IDs: the platform
				/// key, a colon, then the board ID.
				/// </summary>
				public string FQN => Platform.VendorPlatformKey + ":" + Board.Id;

				public bool MatchesFilter(string filter)
				{
					// A null or empty filter matches every board. Otherwise the filter must appear
					// in the board name as a substring, ignoring case.
					if (string.IsNullOrEmpty(filter))
						return true;
					if (Name.IndexOf(filter, StringComparison.InvariantCultureIgnoreCase) != -1)
						return true;
					return false;
				}

				bool _IsChecked;

				public BoardWrapper(ArduinoBoardIndex.ArduinoPlatform2 platform, ArduinoBoardIndex.ArduinoBoard2 b, HashSet<string> supportedPlatforms)
				{
					Platform = platform;
					Board = b;
					// The initial check state is fixed here so that GetChangedBoards can later
					// compare it with IsChecked.
					InitiallyChecked = IsChecked = supportedPlatforms.Contains(FQN);
				}

				public VisualGDBProjectHelpers.PropertyDictionary GetDefaultProperties() => Board.ToPropertyDictionary();
			}

			public class CategoryWrapper
			{
				public readonly string Name;
				public readonly List<BoardWrapper> AllBoards = new List<BoardWrapper>();

				public CategoryWrapper(string name, IEnumerable<BoardWrapper> boards = null)
				{
					Name = name;
					if (boards != null)
						HandleBoards(boards);
				}

				public override string ToString() => Name;

				public void HandleBoards(IEnumerable<BoardWrapper> boards)
				{
					AllBoards.AddRange(boards);
				}
			}
		}
	}
}
