/*
 * Shows a filter box, a device list and a status line. Each change of Context starts a background
 * load whose result, back on the UI thread, replaces _All, refills the shown list through
 * ApplyFilter, selects the device named by SelectedMCUID and raises MCULoadCompleted. SelectedMCU
 * and SelectedMCUID keep each other in step: a device writes its ID back, and an ID is looked up
 * in _All. _Updating stops list changes made by the code from being read back as user picks.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using BSPEngine;

namespace VisualGDB.WPF.Embedded
{
	/// <summary>
	/// Lets the user pick a device among the MCUs of the board support packages that go with a
	/// toolchain (or of one fixed package): a filter box above the list. The devices are loaded in
	/// the background whenever Context changes; MCULoadCompleted is raised when the list is
	/// there, and the device named by SelectedMCUID is selected in it.
	/// </summary>
	public class MCUSelector : UserControl
	{
		public static readonly DependencyProperty ContextProperty = DependencyProperty.Register(nameof(Context), typeof(MCUSelectionContext), typeof(MCUSelector),
			new PropertyMetadata(null, (d, e) => ((MCUSelector)d).OnContextChanged(e.OldValue as MCUSelectionContext, e.NewValue as MCUSelectionContext)));

		public static readonly DependencyProperty SelectedMCUProperty = DependencyProperty.Register(nameof(SelectedMCU), typeof(MCUInstance), typeof(MCUSelector),
			new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((MCUSelector)d).OnSelectedMCUChanged(e.NewValue as MCUInstance)));

		/// <summary>
		/// Until a load completes _All is empty, so an ID set early finds nothing; it is applied
		/// again once the devices arrive.
		/// </summary>
		public static readonly DependencyProperty SelectedMCUIDProperty = DependencyProperty.Register(nameof(SelectedMCUID), typeof(string), typeof(MCUSelector),
			new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((MCUSelector)d).OnSelectedMCUIDChanged(e.NewValue as string)));

		readonly TextBox _Filter = new TextBox { Margin = new Thickness(0, 0, 0, 2) };
		readonly ListBox _List = new ListBox { MinHeight = 120, MaxHeight = 300 };
		readonly TextBlock _Status = new TextBlock { Margin = new Thickness(2), Foreground = System.Windows.Media.Brushes.Gray };
		readonly ObservableCollection<MCUInstance> _Shown = new ObservableCollection<MCUInstance>();
		MCUInstance[] _All = new MCUInstance[0];
		/// <summary>
		/// Each context change takes a new number, and a finished load is applied only if its
		/// number is still current. For example, if context A (1) is replaced by B (2) before A
		/// finishes, A's result sees 1 != 2 and is dropped.
		/// </summary>
		int _LoadGeneration;
		bool _Updating;

		public MCUSelector()
		{
			_List.ItemsSource = _Shown;
			_List.DisplayMemberPath = nameof(MCUInstance.Name);
			_List.SelectionChanged += (s, e) =>
			{
				// A cleared list selection (e.g. the selected device filtered out) leaves
				// SelectedMCU as it is.
				if (!_Updating && _List.SelectedItem is MCUInstance mcu)
					SelectedMCU = mcu;
			};
			_Filter.TextChanged += (s, e) => ApplyFilter();
			_Filter.PreviewKeyDown += OnFilterKeyDown;

			var panel = new DockPanel();
			DockPanel.SetDock(_Filter, Dock.Top);
			DockPanel.SetDock(_Status, Dock.Bottom);
			panel.Children.Add(_Filter);
			panel.Children.Add(_Status);
			panel.Children.Add(_List);
			Content = panel;
		}

		/// <summary>Where the devices come from.</summary>
		public MCUSelectionContext Context
		{
			get => (MCUSelectionContext)GetValue(ContextProperty);
			set => SetValue(ContextProperty, value);
		}

		public MCUInstance SelectedMCU
		{
			get => (MCUInstance)GetValue(SelectedMCUProperty);
			set => SetValue(SelectedMCUProperty, value);
		}

		/// <summary>The ID of the device to select (kept while the devices load).</summary>
		public string SelectedMCUID
		{
			get => (string)GetValue(SelectedMCUIDProperty);
			set => SetValue(SelectedMCUIDProperty, value);
		}

		/// <summary>Raised when the devices of a new context have been loaded.</summary>
		public event EventHandler MCULoadCompleted;

		/// <summary>Puts the keyboard focus into the filter box.</summary>
		public void FocusFilter()
		{
			// Queued at Input priority so it runs after pending layout and rendering; selecting
			// the text lets typing replace the old filter.
			Dispatcher.BeginInvoke(new Action(() =>
			{
				_Filter.Focus();
				Keyboard.Focus(_Filter);
				_Filter.SelectAll();
			}), System.Windows.Threading.DispatcherPriority.Input);
		}

		void OnContextChanged(MCUSelectionContext oldContext, MCUSelectionContext newContext)
		{
			// The first assignment (old value null) always loads; an equal context keeps the
			// current list.
			if (oldContext != null && MCUSelectionContext.AreEqual(oldContext, newContext))
				return;

			int generation = ++_LoadGeneration;
			_Status.Text = "Loading devices...";
			// A failure becomes an empty list with the error in the status line. _All, the status
			// and the list are only touched inside the BeginInvoke on the UI thread.
			var thread = new Thread(() =>
			{
				MCUInstance[] loaded;
				string error = null;
				try
				{
					loaded = LoadDevices(newContext);
				}
				catch (Exception ex)
				{
					loaded = new MCUInstance[0];
					error = "Failed to load the devices: " + ex.Message;
				}

				Dispatcher.BeginInvoke(new Action(() =>
				{
					// A newer context replaced this one while it loaded.
					if (generation != _LoadGeneration)
						return;
					_All = loaded;
					// A null status clears the line once devices are there.
					_Status.Text = error ?? (loaded.Length == 0 ? "No devices found. Please install a board support package for this toolchain." : null);
					ApplyFilter();
					SelectByID(SelectedMCUID);
					MCULoadCompleted?.Invoke(this, EventArgs.Empty);
				}));
			}) { IsBackground = true, Name = "MCU list loader" };
			thread.Start();
		}

		static MCUInstance[] LoadDevices(MCUSelectionContext context)
		{
			if (context == null)
				return new MCUInstance[0];
			// A fixed package takes precedence over the toolchain's; no toolchain gives no
			// packages.
			IEnumerable<LoadedBSP> bsps = context.FixedBSP != null ? new[] { context.FixedBSP } : context.Toolchain?.LoadBuiltInBSPs() ?? new LoadedBSP[0];
			return bsps.Where(b => b != null)
				.SelectMany(b => b.MCUs ?? new LoadedBSP.LoadedMCU[0])
				.Where(m => m != null)
				.Select(m => new MCUInstance(m))
				.Where(m => m.ID != null)
				.OrderBy(m => m.Name, StringComparer.InvariantCultureIgnoreCase)
				.ToArray();
		}

		void ApplyFilter()
		{
			string filter = _Filter.Text?.Trim();
			// A device is shown only if every space-separated word occurs in its name, ID or
			// package name, ignoring case; "stm f4" keeps "STM32F407VG".
			var words = string.IsNullOrEmpty(filter) ? new string[0] : filter.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			_Updating = true;
			try
			{
				_Shown.Clear();
				foreach (var mcu in _All)
				{
					string text = mcu.Name + " " + mcu.ID + " " + mcu.BSPName;
					if (words.All(w => text.IndexOf(w, StringComparison.InvariantCultureIgnoreCase) >= 0))
						_Shown.Add(mcu);
				}
				// The highlight stays only while the selected device is still shown.
				_List.SelectedItem = SelectedMCU != null && _Shown.Contains(SelectedMCU) ? SelectedMCU : null;
			}
			finally
			{
				_Updating = false;
			}
		}

		void SelectByID(string id)
		{
			// The early return for an already selected ID ends the round trip with
			// OnSelectedMCUChanged, which writes the ID back.
			if (string.IsNullOrEmpty(id) || (SelectedMCU != null && SelectedMCU.ID == id))
				return;
			var mcu = _All.FirstOrDefault(m => string.Equals(m.ID, id, StringComparison.InvariantCultureIgnoreCase));
			if (mcu != null)
				SelectedMCU = mcu;
		}

		void OnSelectedMCUChanged(MCUInstance mcu)
		{
			_Updating = true;
			try
			{
				_List.SelectedItem = mcu != null && _Shown.Contains(mcu) ? mcu : null;
				if (mcu != null)
					_List.ScrollIntoView(mcu);
			}
			finally
			{
				_Updating = false;
			}
			// Writing the ID calls SelectByID, which returns early because the ID now matches.
			if (mcu != null && mcu.ID != SelectedMCUID)
				SelectedMCUID = mcu.ID;
		}

		void OnSelectedMCUIDChanged(string id) => SelectByID(id);

		/// <summary>
		/// Up and Down in the filter box move through the list; Enter takes the highlighted device.
		/// </summary>
		void OnFilterKeyDown(object sender, KeyEventArgs e)
		{
			// With nothing shown the keys are left to the text box.
			if (_Shown.Count == 0)
				return;
			// -1 when nothing is highlighted: Down then goes to 0, and Up also lands on 0.
			int index = _List.SelectedIndex;
			switch (e.Key)
			{
				case Key.Down:
					_List.SelectedIndex = Math.Min(_Shown.Count - 1, index + 1);
					e.Handled = true;
					break;
				case Key.Up:
					_List.SelectedIndex = Math.Max(0, index - 1);
					e.Handled = true;
					break;
				case Key.Enter:
					if (_List.SelectedItem is MCUInstance mcu)
						SelectedMCU = mcu;
					else if (_Shown.Count == 1)
						SelectedMCU = _Shown[0];
					e.Handled = true;
					break;
			}
		}
	}
}
