/*
 * Builds one utilization bar per memory in the Before report, comparing each against the After
 * memory of the same name when there is one. Each MemoryBar works out a signed usage delta and
 * formats its text. It then turns byte counts into fractional Start/End segments for a
 * UtilizationBarControl. Toggling ShowSectionLayout raises DetailLevelChanged, which every bar
 * subscribes to so that it rebuilds its Elements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using VelmeNex.WPF.Basics;
using VisualGDB.Backend.Subsystems.Build;
using VisualGDB.WPF.Controls;
using MeldeTia;
using VisualGDB.AutoTests;

namespace VisualGDB.Backend.Embedded.MemoryExplorer
{
	public class MemoryExplorerBarController : NotifyPropertyChangedImpl
	{
		private string _HighlightedBarElementHint;
		private bool _ShowSectionLayout;

		internal void OnMouseOverBarElements(UtilizationBarControl.HighlightableElement[] elements)
		{
			// A null array clears the hint. With several elements under the pointer, only the
			// first hint is shown plus a count, e.g. three elements give "X + 2 other items".
			if (elements == null)
				HighlightedBarElementHint = null;
			else if (elements.Length == 1)
				HighlightedBarElementHint = elements[0].Hint;
			else
				HighlightedBarElementHint = elements[0].Hint + String.Format(" + {0} other items", elements.Length - 1);
		}

		public string HighlightedBarElementHint
		{
			get { return _HighlightedBarElementHint; }
			set
			{
				_HighlightedBarElementHint = value;
				OnPropertyChanged(nameof(HighlightedBarElementHint));
			}
		}

		public MemoryBar[] Memories { get; }

		public string GuessedMemoryWarning { get; }
		public string LinkerScriptFile { get; }

		public class MemoryBar: NotifyPropertyChangedImpl
		{
			private UtilizationBarControl.Element[] _Elements;
			private MemoryUtilizationReport.MemoryUtilization _Utilization;
			private MemoryExplorerBarController _BarController;
			private readonly long _Delta;

			public UtilizationBarControl.Element[] Elements
			{
				get { return _Elements; }
				set
				{
					_Elements = value;
					OnPropertyChanged(nameof(Elements));
				}
			}

			public string Name { get; }
			public string Detail { get; }

			public string SizeSuffix { get; }

			public string Utilization { get; }
			public MemoryExplorerController.Sign UtilizationDeltaSign { get;}
			public string UtilizationDelta { get; }

			public TestableMemoryUtilizationSummary ObservableUtilization => new TestableMemoryUtilizationSummary
			{
				Total = _Utilization.Total,
				Used = _Utilization.Used,
			};

			private void UpdateBars()
			{
				// Used minus the delta is the reference's used size. With Total 1000 and Used 600,
				// a delta of 100 gives 500 and a red segment from 0.5 to 0.6. A delta of -100
				// gives 700 and a green segment from 0.6 to 0.7.
				long ref_used = (long)_Utilization.Used - _Delta;

				// Section layout needs the flag, a base address and at least one matched section;
				// otherwise the plain or delta bars are drawn. Sections are sorted by VMA before
				// being turned into elements.
				if (_BarController.ShowSectionLayout && _Utilization.Extension.MatchedSections != null && _Utilization.Extension.BaseAddress != null && _Utilization.Extension.MatchedSections.Count > 0)
					Elements = _Utilization.Extension.MatchedSections.OrderBy(sec => sec.Section.VMA).Select(sec => new SectionElement(_Utilization, sec)).ToArray();
				else if (_Delta == 0)
					Elements = new[] { new UtilizationBarControl.Element { Start = 0, End = _Utilization.Used * 1.0 / _Utilization.Total } };
				else if (_Delta > 0)
					Elements = new[]
					{
						new UtilizationBarControl.Element() { Start = 0, End = ref_used * 1.0 / _Utilization.Total },
						new UtilizationBarControl.Element() { Start = ref_used * 1.0 / _Utilization.Total, End = _Utilization.Used * 1.0 / _Utilization.Total, Type = UtilizationBarControl.SpecialElementType.RedDelta }
					};
				else
					Elements = new[]
					{
						new UtilizationBarControl.Element() { Start = 0, End = _Utilization.Used * 1.0 / _Utilization.Total },
						new UtilizationBarControl.Element() { Start = _Utilization.Used * 1.0 / _Utilization.Total, End = ref_used * 1.0 / _Utilization.Total, Type = UtilizationBarControl.SpecialElementType.GreenDelta }
					};
			}

			internal MemoryBar(MemoryUtilizationReport.MemoryUtilization utilization, MemoryUtilizationReport.MemoryUtilization referenceUtilization, SectionContentsCache cache, MemoryExplorerBarController barController)
			{
				_Utilization = utilization;
				_BarController = barController;

				// Subscribes to the owning controller so that later detail-level toggles rebuild
				// this bar.
				_BarController.DetailLevelChanged += delegate { UpdateBars(); };

				Name = utilization.MemoryName;
				Utilization = MemoryExplorerController.DoFormatByteCount((long)utilization.Used, true);

				_Delta = 0;

				// A reference with a null MemoryName is treated as absent, so the delta stays zero
				// and no delta text or sign is set.
				if (referenceUtilization.MemoryName != null)
				{
					_Delta = (long)(utilization.Used - referenceUtilization.Used);
					if (_Delta != 0)
					{
						bool isPositive = _Delta > 0;

						char sign = isPositive ? '+' : '-';

						UtilizationDeltaSign = isPositive ? MemoryExplorerController.Sign.Plus : MemoryExplorerController.Sign.Minus;
						UtilizationDelta = String.Format("({0}{1})", sign, SizeFormatter.FormatByteCountWithLengthSuffix(Math.Abs(_Delta), false));
					}
				}

				if (utilization.Extension.BaseAddress != null)
				{
					// Both the size suffix and the address range need a base address; without one
					// they stay null.
					SizeSuffix = String.Format(" ({0}KB)", utilization.Total / 1024);
					// The end address is inclusive: base 0x08000000 with Total 0x10000 shows
					// 0x08000000 - 0x0800ffff.
					Detail = String.Format("0x{0:x8} - 0x{1:x8}", utilization.Extension.BaseAddress, utilization.Extension.BaseAddress + utilization.Total - 1);
				}

				UpdateBars();
			}

			public class SectionElement : UtilizationBarControl.HighlightableElement
			{
				public SectionElement(MemoryUtilizationReport.MemoryUtilization memory, MemoryUtilizationReport.MemoryUtilization.SectionRecord rec)
				{
					// The record decides whether the section is placed by its LMA or its VMA. When
					// the LMA is used, the hint also names the VMA it is loaded to.
					ulong? start = null;
					if (rec.UsingLMA)
						start = rec.Section.LMA;
					else
						start = rec.Section.VMA;

					var sec = rec.Section;

					if (start == null)
						Hint = sec.Name;
					else
					{
						Hint = String.Format("{0}: 0x{1:x8} - 0x{2:x8}", sec.Name, (ulong)start, (ulong)start + sec.Size - 1);
						if (rec.UsingLMA)
							Hint += String.Format(" (loaded to 0x{0:x8})", sec.VMA);
					}

					if (memory.Extension.BaseAddress != null && start != null)
					{
						double total = memory.Total;
						// Offsets from the memory base are divided by Total to give fractions.
						// With base 0x20000000, Total 0x8000, and a section at 0x20001000 of size
						// 0x1000, the result is 0.125 to 0.25. Without a base or start, Start and
						// End keep their defaults.
						Start = ((ulong)start - memory.Extension.BaseAddress.Value) / total;
						End = ((ulong)start + sec.Size - memory.Extension.BaseAddress.Value) / total;
					}
				}
			}
		}

		internal class SectionContentsCache
		{
		}

		/// <summary>
		/// Because the setter always raises DetailLevelChanged, each toggle rebuilds every bar.
		/// </summary>
		public void CycleDetailLevel()
		{
			ShowSectionLayout = !ShowSectionLayout;
		}

		public event EventHandler DetailLevelChanged;

		public bool ShowSectionLayout
		{
			get { return _ShowSectionLayout; }
			set
			{
				_ShowSectionLayout = value;
				OnPropertyChanged(nameof(ShowSectionLayout));
				// Raised even when the value is unchanged. During construction no bar has
				// subscribed yet, so nothing is rebuilt then.
				DetailLevelChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		public MemoryExplorerBarController(MemoryReportPair reports, bool showSectionLayout, string linkerScriptUsedForMemories)
		{
			ShowSectionLayout = showSectionLayout;

			// The guessed-layout warning takes precedence; the linker script name is only set when
			// there is no warning.
			if (reports.Before.ContainsGuessedMemoryAddresses)
				GuessedMemoryWarning = "Memory configuration was computed from ELF section layout. The utilization numbers may be inaccurate.";
			else if (!string.IsNullOrEmpty(linkerScriptUsedForMemories))
				LinkerScriptFile = PathHelper.ShortenForDisplay(linkerScriptUsedForMemories);

			var referenceUtilization = new Dictionary<string, MemoryUtilizationReport.MemoryUtilization>();
			SectionContentsCache cache = null;

			// After memories are indexed by name, with null mapped to "", so unnamed memories
			// match each other. On duplicate names, the last one wins.
			if (reports.After != null)
				foreach (var ru in reports.After.Memories)
					referenceUtilization[ru.MemoryName ?? ""] = ru;

			Memories = reports.Before.Memories.Select(m => new MemoryBar(m, referenceUtilization.GetOrDefault(m.MemoryName ?? ""), cache, this)).ToArray();
		}
	}
}
