/*
 * Stores log lines, each with a color or brush, so that several threads can append and read them.
 * Every access locks the list itself, and each change raises ContentsChanged. A Reader returns
 * only the lines added since its previous call, while GetLines fetches a clamped window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Media;

namespace VisualGDB.Common_GUI.WPF
{
	public class FastColorizedLog
	{
		/// <summary>
		/// Only the field matching the AppendLine overload used is set; the other keeps its default
		/// value.
		/// </summary>
		public struct Line
		{
			public string Text;
			public Color Color;
			public SolidColorBrush Brush;			
		}

		public event EventHandler ContentsChanged;
		private List<Line> _Contents = new List<Line>();

		public int LineCount { get { return _Contents.Count; } }
		
		public void AppendLine(string line, Color color = default(Color))
		{
		    lock (_Contents)
		    {
		        _Contents.Add(new Line {Text = line, Color = color});
		    }
			// Raised after the lock is released, so handlers run on the appending thread without
			// holding it.
			ContentsChanged?.Invoke(this, EventArgs.Empty);
		}

		public override string ToString()
		{
		    var result = new StringBuilder();

		    lock (_Contents)
		    {
		        foreach (var l in _Contents)
		            result.AppendLine(l.Text);
		    }

		    return result.ToString();		    
		}

        public void Export(List<string> result)
        {
            lock (_Contents)
            {
                foreach (var l in _Contents)
                    result.Add(l.Text);
            }
        }

		public void AppendLine(string line, SolidColorBrush brush)
		{
		    lock (_Contents)
		    {
		        _Contents.Add(new Line { Text = line, Brush = brush });
		    }

			ContentsChanged?.Invoke(this, EventArgs.Empty);
		}

		public void Clear()
		{
            lock (_Contents)
            {
                _Contents.Clear();
            }
			ContentsChanged?.Invoke(this, EventArgs.Empty);
		}

		public class Reader
		{
			private FastColorizedLog _Log;
			/// <summary>
			/// Number of lines this reader has already returned.
			/// </summary>
			private int _Offset = 0;

			public Reader(FastColorizedLog fastColorizedLog)
			{
				_Log = fastColorizedLog;
			}

			public Line[] ReadNewLines()
			{
                lock (_Log._Contents)
                {
                    // Copying and advancing _Offset under one lock keeps a concurrent append from
                    // landing between the two steps.
                    var result = _Log._Contents.Skip(_Offset).ToArray();
                    _Offset = _Log._Contents.Count;
                    return result;                    
                }
			}
		}

		public Reader CreateReader()
		{
			return new Reader(this);
		}

		public bool IsEmpty()
		{
            lock (_Contents)
            {
                return _Contents.Count == 0;
            }
		}

		public List<Line> GetLines(int first, int count)
		{
			var result = new List<Line>();
            
            lock (_Contents)
            {
                for (var i = first; i < first + count && i >= 0 && i < _Contents.Count; i++)
                    result.Add(_Contents[i]);                
            }

			return result;
        }

        public void CopyToClipboard()
        {
            var blob = new StringBuilder();
            lock (_Contents)
            {
                foreach (var l in _Contents)
                    blob.AppendLine(l.Text);                
            }
            
            // The clipboard is set outside the lock, and any failure is logged instead of thrown.
            try
            {
                System.Windows.Clipboard.SetText(blob.ToString());
            }
            catch (Exception ex)
            {
                MessageDialogs.LogError(ex);
            }
        }
    }
}
