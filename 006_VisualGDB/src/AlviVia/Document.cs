/*
 * Defines the data behind a document of styled text lines and the cursor and selection state that
 * several views share. Ranges and coordinates order positions, runs carry display text with
 * brushes, and SharedSelectionManager raises events whenever its cursor or selection is assigned.
 */
using System.Collections.Generic;
using GalleRio;
using System.Windows;
using System.Windows.Media;
using System;

namespace AlviVia
{
	public class AbstractCursorRange
	{
		public IAbstractCursorPosition Start, End;

		/// <summary>
		/// Returns this when End is null or Start is at or before End; otherwise returns a new
		/// range with the ends swapped, so a null Start moves to End.
		/// </summary>
		public AbstractCursorRange Normalize()
		{
			if(End == null)
				return this;

			if(Start != null && Start.CompareTo(End) <= 0)
				return this;

			return new AbstractCursorRange() { Start = End, End = Start };
		}
	}

	public class BlockDocument
	{
		public List<Line> Lines = new List<Line>();

		public class Run
		{
			public string Text;
			public int RightPadding;
			public ulong Address;

			public Brush Foreground;
			public Brush Background;

			public AnnotatedMemoryRegion Annotation;
			public override string ToString()
			{
				// A null Text prints as empty, with any background appended in parentheses.
				var res = Text ?? "";
				if(Background != null)
					res += string.Format(" ({0})", Background);
				return res;
			}
		}

		public class Line
		{
			public List<Run> Runs = new List<Run>();
		}

		public struct Coordinates
		{
			public int Line, Column;

			public Coordinates(int line, int col)
			{
				Line = line;
				Column = col;
			}
			/// <summary>
			/// Line decides first: (2,9) against (3,0) gives -1.
			/// </summary>
			public int CompareTo(Coordinates right)
			{
				if(Line != right.Line)
					return Line - right.Line;
				return Column - right.Column;
			}
		}
	}

	public class SharedSelectionManager
	{
		public bool IsReadOnly, IsTemporarilyReadOnly;

		IAbstractCursorPosition _CursorLocation;

		public IAbstractCursorPosition CursorLocation
		{
			get
			{
				return _CursorLocation;
			}
			set
			{
				_CursorLocation = value;

				if (CursorMoved != null)
					CursorMoved(this, EventArgs.Empty);

				// SelectionChanged fires here only while the current selection is active.
				if (_Selection.Active && SelectionChanged != null)
					SelectionChanged(this, EventArgs.Empty);
			}
		}

		TextSelection _Selection;
		public TextSelection Selection
		{
			get { return _Selection; }
			set
			{
				_Selection = value;
				// Raised on every assignment, including an inactive default selection.
				if (SelectionChanged != null)
					SelectionChanged(this, EventArgs.Empty);
			}
		}
		public struct TextSelection
		{
			/// <summary>
			/// A default TextSelection has Active false; only the constructor sets it true.
			/// </summary>
			public readonly bool Active;
			public readonly IAbstractCursorPosition StartLocation;

			public TextSelection(IAbstractCursorPosition startLoc)
			{
				Active = true;
				StartLocation = startLoc;
			}
		}

		public event EventHandler CursorMoved, SelectionChanged;
	}
}
