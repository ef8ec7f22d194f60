using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing
{
	/// <summary>
	/// The narrow bar beside a source editor that marks the lines holding tracepoints of the
	/// tracing session, and the line where a new tracepoint is being added. It follows the
	/// editor's line layout and moves the pending line along with edits; Escape cancels adding.
	/// </summary>
	public partial class TracepointsSideBar : UserControl, IDocumentView, ITracepointsSideBar
	{
		readonly ITracepointCreatingSession _Session;
		readonly string _File;
		MappedTracepoint[] _Tracepoints = new MappedTracepoint[0];
		LineLayout[] _Layout = new LineLayout[0];
		int _PendingLine = -1;
		Action _PendingCancel;
		bool _Disposed;

		public event EventHandler Disposed;

		public TracepointsSideBar(ITracepointCreatingSession session, string file)
		{
			_Session = session;
			_File = file;
			InitializeComponent();
			ToolTip = file;
			KeyDown += OnKeyDown;
		}

		public FrameworkElement Element => this;

		/// <summary>
		/// Replaces the marked tracepoints; may be called from any thread.
		/// </summary>
		public void ReplaceTracepointList(MappedTracepoint[] tracepoints)
		{
			var list = tracepoints ?? new MappedTracepoint[0];
			Dispatcher.BeginInvoke((Action)(() =>
			{
				_Tracepoints = list;
				Render();
			}));
		}

		public void OnDocumentLayoutChanged(LineChange[] changes, LineLayout[] layout)
		{
			if (_PendingLine >= 0 && changes != null)
			{
				// The pending line is kept 0-based while edits move it; a removed line cancels.
				int line = _PendingLine - 1;
				foreach (var change in changes)
					change.AdjustLine(ref line);
				if (line < 0)
					CancelPending();
				else
					_PendingLine = line + 1;
			}

			_Layout = layout ?? new LineLayout[0];
			Render();
		}

		public void OnDocumentSaved()
		{
			Render();
		}

		public bool BeginAddingTracepointAtLine(int oneBasedLine, Action cancelCallback)
		{
			if (_Disposed || oneBasedLine < 1)
				return false;
			CancelPending();
			_PendingLine = oneBasedLine;
			_PendingCancel = cancelCallback;
			Render();
			Focus();
			return true;
		}

		void CancelPending()
		{
			var cancel = _PendingCancel;
			_PendingCancel = null;
			_PendingLine = -1;
			cancel?.Invoke();
		}

		void OnKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Escape && _PendingLine >= 0)
			{
				CancelPending();
				Render();
				e.Handled = true;
			}
		}

		void Render()
		{
			MarkerCanvas.Children.Clear();
			if (_Layout.Length == 0)
				return;

			var tracepointLines = new HashSet<int>(_Tracepoints.Select(t => t.LineNumber));
			foreach (var line in _Layout)
			{
				int oneBased = line.LineNumber + 1;
				bool pending = oneBased == _PendingLine;
				if (!pending && !tracepointLines.Contains(oneBased))
					continue;

				double size = Math.Max(4, Math.Min(Width - 4, line.Height - 4));
				var marker = new Ellipse
				{
					Width = size,
					Height = size,
					Fill = pending ? Brushes.Transparent : Brushes.DarkOrange,
					Stroke = pending ? Brushes.DarkOrange : Brushes.SaddleBrown,
					StrokeThickness = pending ? 2 : 1,
				};
				Canvas.SetLeft(marker, (Width - size) / 2);
				Canvas.SetTop(marker, line.Top + (line.Height - size) / 2);
				MarkerCanvas.Children.Add(marker);
			}
		}

		public void Dispose()
		{
			if (_Disposed)
				return;
			_Disposed = true;
			CancelPending();
			Disposed?.Invoke(this, EventArgs.Empty);
		}
	}
}
