using System;
using System.Collections.Generic;
using System.Linq;
using VelmeNex.WPF.Basics;

namespace VisualGDB.Backend.JalsaVio.CodeJumps
{
	/// <summary>
	/// The result of a code-jump search for references: the lines that refer to the entity, quoted
	/// and grouped by file. Filter narrows the shown lines to those whose text contains it.
	/// </summary>
	public class FoundReferences : NotifyPropertyChangedImpl
	{
		/// <summary>
		/// One quoted line: its 0-based number, its text and the colored runs it is shown as.
		/// </summary>
		public class Quote
		{
			public string LineText { get; }
			public int Line { get; }
			public ColoredTextBlock2[] Blocks { get; }

			public Quote(string lineText, int line, ColoredTextBlock2[] blocks)
			{
				LineText = lineText;
				Line = line;
				Blocks = blocks;
			}
		}

		/// <summary>
		/// The quoted lines of one file, in the order they were added.
		/// </summary>
		public class FileRecord
		{
			public string Path { get; }
			public string FileName => System.IO.Path.GetFileName(Path);
			public List<Quote> Quotes { get; } = new List<Quote>();
			/// <summary>The quotes that pass the owner's filter; set by ApplyFilter.</summary>
			public Quote[] VisibleQuotes { get; internal set; } = new Quote[0];

			public FileRecord(string path)
			{
				Path = path;
			}

			public void AddQuote(string lineText, int line, ColoredTextBlock2[] blocks)
			{
				Quotes.Add(new Quote(lineText, line, blocks));
			}
		}

		readonly List<FileRecord> _Files = new List<FileRecord>();
		string _Filter;
		FileRecord[] _VisibleFiles = new FileRecord[0];

		public string Summary { get; set; }

		public IReadOnlyList<FileRecord> Files => _Files;

		/// <summary>The files that have at least one line passing the filter.</summary>
		public FileRecord[] VisibleFiles => _VisibleFiles;

		public int VisibleQuoteCount => _VisibleFiles.Sum(f => f.VisibleQuotes.Length);

		/// <summary>
		/// Text the shown lines must contain (case-insensitively); null or empty shows every line.
		/// Setting it applies it at once.
		/// </summary>
		public string Filter
		{
			get => _Filter;
			set
			{
				_Filter = value;
				ApplyFilter();
			}
		}

		public FileRecord AddFileRecord(string path)
		{
			var record = new FileRecord(path);
			_Files.Add(record);
			return record;
		}

		/// <summary>
		/// Recomputes the shown files and lines from Filter.
		/// </summary>
		public void ApplyFilter()
		{
			foreach (var file in _Files)
			{
				file.VisibleQuotes = string.IsNullOrEmpty(_Filter)
					? file.Quotes.ToArray()
					: file.Quotes.Where(q => q.LineText != null && q.LineText.IndexOf(_Filter, StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
			}
			_VisibleFiles = _Files.Where(f => f.VisibleQuotes.Length > 0).ToArray();
			OnPropertyChanged(nameof(VisibleFiles));
			OnPropertyChanged(nameof(VisibleQuoteCount));
		}
	}
}
