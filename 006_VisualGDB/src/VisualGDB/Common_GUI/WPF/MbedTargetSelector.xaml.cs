/*
 * Lets the user pick an mbed target from the list that the mbed tool reports as supporting
 * GCC_ARM, with a text filter and per-target check states. The control's dependency properties
 * feed a nested controller: a directory change starts a "compile --supported" query, a filter
 * change narrows the shown list, and initial checked IDs set check states. Query output is parsed
 * line by line into targets and handed back on the controller's dispatcher, where stale results
 * are dropped, the list is replaced and written to a cache file. That cache is read when the
 * controller is created, so a list can appear before any query finishes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using MeldeTia.Tools;
using VelmeNex.WPF.Basics;
using ZalmeZa.Commands;

namespace VisualGDB.Common_GUI.WPF
{
	public partial class MbedTargetSelector : UserControl
	{
		public ControllerImpl Controller { get; } = new ControllerImpl();
		public MbedTargetSelector()
		{
			Controller.PropertyChanged += Controller_PropertyChanged;
			InitializeComponent();
		}

		private void Controller_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Copies the selected target's ID, or null when none is selected, into SelectedTarget
			// only when it differs; the link is one-way, as OnPropertyChanged does not route
			// SelectedTarget back to the controller.
			if (e.PropertyName == nameof(ControllerImpl.SelectedTarget))
				BindingValueComparer.SetValueIfChanged(this, SelectedTargetProperty, Controller.SelectedTarget?.ID, BindingValueComparison.ByValue);
		}

		/// <summary>
		/// Values arrive through 'as' casts and are passed on unchanged, so a null directory stops
		/// any running query without starting another, and a null filter shows every target.
		/// </summary>
		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			if (e.Property == MbedDirectoryProperty)
				Controller.SetMbedLocation(e.NewValue as string);
			else if (e.Property == FilterProperty)
				Controller.ApplyFilter(e.NewValue as string);
			else if (e.Property == InitialCheckedTargetsProperty)
				Controller.SetCheckedTargets(e.NewValue as string[]);
		}

		public string[] InitialCheckedTargets
		{
			get { return (string[])GetValue(InitialCheckedTargetsProperty); }
			set { SetValue(InitialCheckedTargetsProperty, value); }
		}

		public bool ShowCheckboxes
		{
			get { return (bool)GetValue(ShowCheckboxesProperty); }
			set { SetValue(ShowCheckboxesProperty, value); }
		}

		public static readonly DependencyProperty InitialCheckedTargetsProperty = DependencyProperty.Register("InitialCheckedTargets", typeof(string[]), typeof(MbedTargetSelector), new PropertyMetadata(null));


		public static readonly DependencyProperty ShowCheckboxesProperty = DependencyProperty.Register("ShowCheckboxes", typeof(bool), typeof(MbedTargetSelector), new PropertyMetadata(false));

		public string MbedDirectory
		{
			get { return (string)GetValue(MbedDirectoryProperty); }
			set { SetValue(MbedDirectoryProperty, value); }
		}
		public string SelectedTarget
		{
			get { return (string)GetValue(SelectedTargetProperty); }
			set { SetValue(SelectedTargetProperty, value); }
		}

		public string Filter
		{
			get { return (string)GetValue(FilterProperty); }
			set { SetValue(FilterProperty, value); }
		}


		public static readonly DependencyProperty MbedDirectoryProperty = DependencyProperty.Register("MbedDirectory", typeof(string), typeof(MbedTargetSelector), new PropertyMetadata(null));

		public event EventHandler ItemDoubleClick;

		public static readonly DependencyProperty SelectedTargetProperty = DependencyProperty.Register("SelectedTarget", typeof(string), typeof(MbedTargetSelector), new PropertyMetadata(null));

		public static readonly DependencyProperty FilterProperty = DependencyProperty.Register("Filter", typeof(string), typeof(MbedTargetSelector), new PropertyMetadata(null));

		private void ListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			if (ItemDoubleClick != null)
				ItemDoubleClick(sender, e);
		}

		public class ControllerImpl : NotifyPropertyChangedImpl
		{
			public class Target : NotifyPropertyChangedImpl
			{
				public readonly string ID;
				public Target(string id)
				{
					ID = id;
				}

				private bool _IsChecked;

				public bool IsChecked
				{
					get { return _IsChecked; }
					set { _IsChecked = value; OnPropertyChanged(nameof(IsChecked));}
				}

				public override string ToString()
				{
					return ID;
				}

				/// <summary>
				/// A null filter keeps every target; otherwise the ID must contain the filter text,
				/// ignoring case.
				/// </summary>
				public bool MatchesFilter(string filter)
				{
					if (filter == null)
						return true;
					return ID.ContainsInsensitive(filter);
				}

				/// <summary>
				/// Equality by ID lets OnTargetListLoaded compare a fresh list with the current one
				/// via SequenceEqual, so the same IDs in the same order leave the existing objects
				/// and their check states in place.
				/// </summary>
				public override bool Equals(object obj)
				{
					if (obj is Target t)
						return t.ID == ID;
					return base.Equals(obj);
				}
			}

			Target[] _AllTargets, _FilteredTargets;

			public Target[] AllTargets
			{
				get { return _AllTargets; }
				set
				{
					_AllTargets = value;
					OnPropertyChanged(nameof(HasTargets));
					OnPropertyChanged(nameof(AllTargets));
					// Re-running the last filter keeps FilteredTargets in step with the new full
					// list; a null list makes FilteredTargets null too.
					ApplyFilter(_LastKnownFilter);
				}
			}
			public bool HasTargets { get { return _AllTargets != null; } }

			public Target[] FilteredTargets
			{
				get { return _FilteredTargets; }
				set
				{
					_FilteredTargets = value;
					OnPropertyChanged(nameof(FilteredTargets));
				}
			}

			private BasicStatusMessage _Status;

			public BasicStatusMessage Status
			{
				get { return _Status; }
				set { _Status = value; OnPropertyChanged(nameof(Status)); }
			}


			private Target _SelectedTarget;

			public Target SelectedTarget
			{
				get { return _SelectedTarget; }
				set { _SelectedTarget = value; OnPropertyChanged(nameof(SelectedTarget)); }
			}

			private string _LastKnownFilter;

			public void ApplyFilter(string filter)
			{
				_LastKnownFilter = filter;
				FilteredTargets = AllTargets?.Where(t => t.MatchesFilter(filter)).ToArray();
			}

			/// <summary>
			/// Holds one target ID per line; read at construction and rewritten after each
			/// successful query for the current location.
			/// </summary>
			readonly string	_CachedTargetsFile = Path.Combine(HostHelpers.LocalDataDirectory, "CachedMbedTargets.txt");

			/// <summary>
			/// Captured on the thread that creates the controller, and used to bring query results
			/// back to that thread.
			/// </summary>
			Dispatcher _Dispatcher = Dispatcher.CurrentDispatcher;

			public ControllerImpl()
			{
				try
				{
					// Any read failure is swallowed, leaving AllTargets null until a query
					// succeeds.
					if (File.Exists(_CachedTargetsFile))
						AllTargets = File.ReadAllLines(_CachedTargetsFile).Select(l => new Target(l)).ToArray();
				}
				catch { }
			}

			class MbedTargetListAnalyzer : IDisposable, ITextOutput
			{
				public readonly string Location;
				ControllerImpl _Controller;
				IManagedCommand _Command;

				public List<Target> _Targets = new List<Target>();
				public MbedTargetListAnalyzer(string location, ControllerImpl controllerImpl)
				{
					Location = location;
					_Controller = controllerImpl;
					_Command = UnifiedCommand.Create(location, "compile --supported", this);
					_Controller.Status = new BasicStatusMessage("Querying mbed target list...", -1);
				}

				public void Dispose()
				{
					_Command?.Dispose();
				}

				int _TargetColumn = -1;
				int _GNUARMColumn = -1;
				int _ColumnCount = -1;
				public void LineReceived(IManagedCommand sender, VisualGDBExtensibility.StandardStreamType stream, string line)
				{
					if (line == null)
						return;
					Diagnostics2.Log.WriteLine(line);

					// Lines are read as pipe-delimited table rows: "| Target | mbed2 | GCC_ARM |
					// IAR | ARM |" gives five tokens, so the first line with more than four tokens
					// becomes the header (Target at 0, GCC_ARM at 2).
					var toks = line.Trim(' ', '|').Split('|').Select(s => s.Trim()).ToArray();
					if (toks.Length > 4 && _GNUARMColumn == -1)
					{
						_ColumnCount = toks.Length;
						for (int i = 0; i < toks.Length; i++)
							switch (toks[i])
							{
								case "Target": _TargetColumn = i; break;
								case "GCC_ARM": _GNUARMColumn = i; break;
							}
					}
					else if (_TargetColumn != -1 && _GNUARMColumn != -1)
					{
						// Only rows with the header's column count are read, so a border such as
						// "+----+----+" (one token) is skipped; "| K64F | - | Supported | - | - |"
						// adds K64F because the GCC_ARM cell reads "supported" ignoring case.
						if (toks.Length == _ColumnCount)
						{
							string target = toks[_TargetColumn], gnuarm = toks[_GNUARMColumn];
							if (gnuarm.ToLower() == "supported")
								_Targets.Add(new Target(target));
						}
					}
				}

				public void SessionTerminated(IManagedCommand sender, int? exitCode)
				{
					// A null exit code also counts as failure. On success the list is passed to
					// the dispatcher so the controller's lists change on the thread it was created
					// on.
					if (exitCode != 0)
						_Controller.Status = new BasicStatusMessage(StatusReportType.Error, "Failed to query target list");
					else if (_Targets.Count == 0)
						_Controller.Status = new BasicStatusMessage(StatusReportType.Error, "Mbed did not report any targets");
					else
					{
						_Controller.Status = null;
						_Controller._Dispatcher.BeginInvoke(new Action(() => _Controller.OnTargetListLoaded(Location, _Targets)));
					}
				}
			}
			MbedTargetListAnalyzer _ActiveAnalyzer;
			string _LastKnownLocation;

			private void OnTargetListLoaded(string location, List<Target> targets)
			{
				try
				{
					// Results for a directory that is no longer current are dropped, since
					// SetMbedLocation may have moved on while the query ran.
					if (location != _LastKnownLocation)
						return;
					if (AllTargets == null || !AllTargets.SequenceEqual(targets))
					{
						// The new Target objects start unchecked, so check states are reapplied
						// from the last SetCheckedTargets call.
						AllTargets = targets.ToArray();
						foreach (var tgt in AllTargets.EnsureNotNull())
							tgt.IsChecked = _CheckedTargets.Contains(tgt.ID);
					}
					File.WriteAllLines(_CachedTargetsFile, targets.Select(t => t.ID).ToArray());
				}
				catch { }
			}

			public void SetMbedLocation(string location)
			{
				try
				{
					// Repeating the current location does nothing, so a pending query is not
					// restarted; a new location disposes the running query first.
					if (location == _LastKnownLocation)
						return;
					_LastKnownLocation = location;
					_ActiveAnalyzer?.Dispose();
					_ActiveAnalyzer = null;
					if (location != null)
						_ActiveAnalyzer = new MbedTargetListAnalyzer(location, this);
				}
				catch (Exception ex)
				{
					ErrorReporter.LogException(ex);
				}
			}

			/// <summary>
			/// Kept so that targets loaded later get the same check states.
			/// </summary>
			HashSet<string> _CheckedTargets = new HashSet<string>();

			public void SetCheckedTargets(string[] targets)
			{
				_CheckedTargets = targets.EnsureNotNull().ToHashSet();
				foreach (var tgt in AllTargets.EnsureNotNull())
					tgt.IsChecked = _CheckedTargets.Contains(tgt.ID);
			}
		}
	}
}
