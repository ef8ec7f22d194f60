/*
 * Lists each mismatch run of a MemoryComparisonReport and, for the selected run, renders hex dumps
 * of the expected and the actual bytes around it. The constructor builds the layout and turns each
 * mismatch into a Row labelled with its nearest symbol, found by FindSymbol. Selecting a row calls
 * ShowRow, which picks the section holding the run, works out a line-aligned window around it, and
 * has AddDump render that window twice, once per side. Bytes that differ or cannot be read are
 * drawn with the memory window's changed or unreadable colors.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using GalleRio.CppEngine;

namespace VisualGDB.WPF
{
	/// <summary>
	/// Shows the differences between the project output and the memory of the device that a
	/// memory comparison found: each run of differing (or unreadable) bytes with the symbol it lies
	/// in, and for the selected run the expected and the actual bytes around it, the differing ones
	/// highlighted in the memory window's colors.
	/// </summary>
	public class MemoryComparisonWindow : Window
	{
		const int ContextBytes = 64;
		/// <summary>
		/// Must stay a power of two, since ShowRow aligns the dump start by masking with
		/// BytesPerLine - 1.
		/// </summary>
		const int BytesPerLine = 16;

		readonly MemoryComparisonReport _Report;
		readonly MemoryVisualSettings _Visual;
		readonly ListBox _Mismatches = new ListBox { Width = 330, Margin = new Thickness(0, 0, 8, 0) };
		readonly TextBlock _Dump = new TextBlock { Margin = new Thickness(4) };

		/// <summary>
		/// A run of differences in the list.
		/// </summary>
		class Row
		{
			public readonly MemoryComparisonReport.MismatchRecord Record;
			readonly string _Symbol;

			public Row(MemoryComparisonReport.MismatchRecord record, string symbol)
			{
				Record = record;
				_Symbol = symbol;
			}

			/// <summary>
			/// The ListBox has no item template, so this text is what each list entry shows.
			/// </summary>
			public override string ToString()
			{
				var text = Record.FirstLine;
				if (!string.IsNullOrEmpty(Record.SecondLine))
					text += ": " + Record.SecondLine;
				if (_Symbol != null)
					text += " [" + _Symbol + "]";
				return text;
			}
		}

		public MemoryComparisonWindow(MemoryComparisonReport report, MemoryVisualSettings visualSettings)
		{
			_Report = report ?? throw new ArgumentNullException(nameof(report));
			_Visual = visualSettings;
			Title = "Memory differences";
			Width = 1000;
			Height = 600;
			WindowStartupLocation = WindowStartupLocation.CenterOwner;

			_Dump.FontFamily = _Visual.Font?.FontFamily ?? new FontFamily("Consolas");
			if (_Visual.FontSize > 0)
				_Dump.FontSize = _Visual.FontSize;
			if (_Visual.Data.Foreground != null)
				_Dump.Foreground = _Visual.Data.Foreground;

			var root = new DockPanel { Margin = new Thickness(8) };
			var close = new Button { Content = "Close", MinWidth = 80, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0), IsCancel = true };
			close.Click += (s, e) => Close();
			DockPanel.SetDock(close, Dock.Bottom);
			root.Children.Add(close);
			var summary = new TextBlock { Text = _Report.Mismatches.Length + " difference(s) between the project output and the device memory", Margin = new Thickness(0, 0, 0, 8) };
			DockPanel.SetDock(summary, Dock.Top);
			root.Children.Add(summary);
			DockPanel.SetDock(_Mismatches, Dock.Left);
			root.Children.Add(_Mismatches);
			root.Children.Add(new ScrollViewer { Content = _Dump, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Background = _Visual.Data.Background });
			Content = root;

			_Mismatches.ItemsSource = _Report.Mismatches.Select(m => new Row(m, FindSymbol(m.Address))).ToList();
			_Mismatches.SelectionChanged += (s, e) => ShowRow(_Mismatches.SelectedItem as Row);
			// The SelectionChanged handler is attached first, so this selection already fills the
			// dump.
			if (_Mismatches.Items.Count > 0)
				_Mismatches.SelectedIndex = 0;
		}

		/// <summary>
		/// The symbol the address lies in (or the closest one before it), as "name+offset".
		/// </summary>
		string FindSymbol(ulong address)
		{
			var symbols = _Report.SortedSymbols;
			if (symbols == null || symbols.Length == 0)
				return null;
			// Binary search for the last symbol whose address is at or below the given one; this
			// relies on SortedSymbols being in ascending address order.
			int lo = 0, hi = symbols.Length - 1, found = -1;
			while (lo <= hi)
			{
				int mid = (lo + hi) / 2;
				if (symbols[mid].Address <= address)
				{
					found = mid;
					lo = mid + 1;
				}
				else
					hi = mid - 1;
			}
			// An address below every symbol (found stays -1) gets no label.
			if (found < 0 || string.IsNullOrEmpty(symbols[found].Name))
				return null;
			ulong offset = address - symbols[found].Address;
			// With symbols at 0x100 "a" and 0x200 "b", address 0x234 gives "b+0x34", and 0x200
			// gives just "b".
			return offset == 0 ? symbols[found].Name : symbols[found].Name + "+0x" + offset.ToString("x");
		}

		void ShowRow(Row row)
		{
			_Dump.Inlines.Clear();
			if (row == null)
				return;
			// The section is chosen by the run's first address; if no section holds it, the dump
			// stays empty.
			var section = _Report.Sections.FirstOrDefault(s => row.Record.Address >= s.Address && row.Record.Address < s.EndAddress);
			if (section == null)
				return;

			// Starts 64 bytes before the run, rounded down to a 16-byte line and clamped to the
			// section start; for example, 0x1234 - 0x40 = 0x11F4 becomes 0x11F0.
			ulong start = Math.Max(section.Address, row.Record.Address >= ContextBytes ? (row.Record.Address - ContextBytes) & ~(ulong)(BytesPerLine - 1) : 0);
			// Ends 64 bytes past the run, clamped to the section end; a 4-byte run at 0x1234 ends
			// at 0x1278.
			ulong end = Math.Min(section.EndAddress, row.Record.Address + (ulong)row.Record.ByteCount + ContextBytes);

			AddText("Expected (project output):\n", true);
			AddDump(section, start, end, true);
			AddText("\nActual (device memory):\n", true);
			AddDump(section, start, end, false);
		}

		void AddText(string text, bool bold)
		{
			_Dump.Inlines.Add(new Run(text) { FontWeight = bold ? FontWeights.Bold : FontWeights.Normal });
		}

		void AddDump(MemoryComparisonReport.Section section, ulong start, ulong end, bool expected)
		{
			for (ulong line = start; line < end; line += BytesPerLine)
			{
				var address = new Run(string.Format("0x{0:x8}  ", line));
				if (_Visual.Address.Foreground != null)
					address.Foreground = _Visual.Address.Foreground;
				_Dump.Inlines.Add(address);

				var plain = new StringBuilder();
				for (ulong a = line; a < line + BytesPerLine && a < end; a++)
				{
					// Safe to index because start and end were clamped to this section.
					var b = section.Data[(int)(a - section.Address)];
					bool has = expected ? b.HasExpectedValue : b.HasActualValue;
					// Computed from both sides, so the expected and actual dumps highlight the
					// same positions.
					bool differs = !b.HasActualValue || !b.HasExpectedValue || b.ActualValue != b.ExpectedValue;
					string text = has ? (expected ? b.ExpectedValue : b.ActualValue).ToString("X2") : "??";
					if (differs)
					{
						// Pending plain text is flushed first to keep the bytes in order.
						if (plain.Length > 0)
						{
							_Dump.Inlines.Add(new Run(plain.ToString()));
							plain.Clear();
						}
						// A byte missing on this side shows as "??" in the unreadable colors; red
						// is used when no foreground color is set.
						var colors = has ? _Visual.ChangedData : _Visual.UnreadableData;
						var run = new Run(text) { FontWeight = FontWeights.Bold };
						if (colors.Foreground != null)
							run.Foreground = colors.Foreground;
						else
							run.Foreground = Brushes.Red;
						if (colors.Background != null)
							run.Background = colors.Background;
						_Dump.Inlines.Add(run);
						// The trailing space stays in the plain text so columns line up with
						// unhighlighted bytes.
						plain.Append(' ');
					}
					else
						plain.Append(text).Append(' ');
				}
				plain.Append('\n');
				_Dump.Inlines.Add(new Run(plain.ToString()));
			}
		}
	}
}
