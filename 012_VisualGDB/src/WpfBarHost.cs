/*
 * Places WPF bars into the DockPanel that hosts a text editor view, found by walking up the visual
 * tree from the view's host control. If that panel can't be found yet, bars are queued and
 * inserted once the host control's Loaded event fires. Each attach returns a handle whose Dispose
 * removes the bar from the panel or from the queue. A bar that implements IDocumentView gets a
 * LayoutTracker, which turns viewport layout and buffer edits into per-line screen positions and
 * line-count changes for that bar.
 */
using GalleRio.IntelliSense;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EnvDTE;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;


class WpfBarHost : IEditorBarManager, IBarHostService
{
	public readonly IWpfTextViewHost TextViewHost;
	DockPanel CombinedHost;

	public WpfBarHost(IVsTextView Shim, IWpfTextViewHost EditorImpl)
	{
		TextViewHost = EditorImpl;
		// Subscribes to Loaded only when the panel is not reachable yet, which usually means the
		// view is not in a visual tree.
		if (!TryAddHostControl())
			EditorImpl.HostControl.Loaded += EditorImpl_Loaded;
	}

	List<PendingBar> BarsToInsert;

	void EditorImpl_Loaded(object sender, RoutedEventArgs e)
	{
		if (TryAddHostControl())
		{	//Apparently we succeeded, because finding CombinedHost succeeded
			// Exchange takes the queue and clears it in one step, so queued bars are inserted only
			// once; from then on CombinedHost is set and AttachWpfBar inserts directly.
			var Initial = Interlocked.Exchange(ref BarsToInsert, null);
			if (Initial != null)
			{
				foreach (var b in Initial)
					AttachWpfBar(b.Bar, b.KeepAfterOthers);
			}
		}
	}

	bool TryAddHostControl()
	{
		if (CombinedHost != null)
			return true;

		// Climbs the visual parents from the host control and takes the first DockPanel whose
		// runtime type name matches.
		for (DependencyObject Obj = TextViewHost.HostControl; Obj != null; Obj = VisualTreeHelper.GetParent(Obj))
		{
			DockPanel Panel = Obj as DockPanel;
			if (Panel == null || Obj.GetType().Name != "WpfMultiViewHost")
				continue;	//in Dev14 (Visual Studio 2015 CTP3) the name confusingly remained WpfMultiViewHost eventhough it now is a WpfTextViewHost. so still using that name here to prevent intellisense from failing to be injected in the editors in VS2015.
			
			CombinedHost = Panel;
			return true;
		}
		return false;
	}

	public System.Windows.Controls.Control HostControl { get { return TextViewHost.HostControl; } }

	public IDisposable AttachWpfBar(FrameworkElement Bar, bool NeedsViewCrossRefs)
	{
		if (CombinedHost == null)
		{
			if (BarsToInsert == null)
				BarsToInsert = new List<PendingBar>();
			BarsToInsert.Add(new PendingBar(Bar, NeedsViewCrossRefs));
		}
		else
		{
			if (NeedsViewCrossRefs)
			{
				// Inserts before the first child from a different assembly than the bar; for
				// children [own-assembly bar, other bar] the index is 1, and if every child shares
				// the bar's assembly the index stays 0.
				int NewIndex = 0;
				for (int i = 0; i < CombinedHost.Children.Count; i++)
				{	//Insert highlight references after projection bar but before regular bar so that it gets rendered on top of the regular bar but before projection bar.
					if (CombinedHost.Children[i].GetType().Assembly != Bar.GetType().Assembly)
					{
						NewIndex = i;
						break;
					}
				}
				CombinedHost.Children.Insert(NewIndex, Bar);
			}
			else
				CombinedHost.Children.Insert(0, Bar);
			IDocumentView cr;
			if ((cr = Bar as IDocumentView) != null)
				new LayoutTracker(TextViewHost.TextView, cr);
		}
		return new AttachedBarHandle(this, Bar);
	}

	class AttachedBarHandle : IDisposable
	{
		readonly WpfBarHost Manager;
		readonly FrameworkElement fe;

		public AttachedBarHandle(WpfBarHost Manager, FrameworkElement fe)
		{
			this.Manager = Manager;
			this.fe = fe;
		}

		public void Dispose()
		{
			// Removes the bar from the panel once it exists, otherwise from the pending queue, so
			// a bar disposed before loading is never inserted.
			if (Manager.CombinedHost != null)
			{
				Manager.CombinedHost.Children.Remove(fe);
				return;
			}

			if (Manager.BarsToInsert != null)
				Manager.BarsToInsert.RemoveAll(x => x.Bar == fe);
		}
	}

	struct PendingBar
	{
		public readonly FrameworkElement Bar;
		public readonly bool KeepAfterOthers;
		public PendingBar(FrameworkElement Bar, bool KeepAfterOthers)
		{
			this.Bar = Bar;
			this.KeepAfterOthers = KeepAfterOthers;
		}
	}

	class LayoutTracker
	{
		IWpfTextView view;
		IDocumentView bar;
		bool disposed;

		public LayoutTracker(IWpfTextView view, IDocumentView bar)
		{
			this.view = view;
			this.bar = bar;
			view.LayoutChanged += v_LayoutChanged;

			view.TextBuffer.Changed += v_TextBuffer_Changed;
			view.VisualElement.Loaded += Control_Event;
			bar.Element.Loaded += Control_Event;
			// After the bar is disposed, the view handlers are removed and the disposed flag makes
			// any later UpdateCurLines call return at once.
			bar.Disposed += bar_Disposed;

			UpdateCurLines(null);
		}

		void bar_Disposed(object sender, EventArgs e)
		{
			view.LayoutChanged -= v_LayoutChanged;
			view.TextBuffer.Changed -= v_TextBuffer_Changed;
			view.VisualElement.Loaded -= Control_Event;
			disposed = true;
		}

		void Control_Event(object sender, RoutedEventArgs e)
		{
			UpdateCurLines(null);
		}

		void v_TextBuffer_Changed(object sender, Microsoft.VisualStudio.Text.TextContentChangedEventArgs e)
		{
			List<LineChange> LinesChanged = null;
			foreach (var i in e.Changes)
			{
				// Only edits that add or remove lines are reported to the bar.
				if (i.LineCountDelta == 0)
					continue;
				if (LinesChanged == null)
					LinesChanged = new List<LineChange>();
				var sl = e.Before.GetLineFromPosition(i.OldSpan.Start);
				if (sl != null)
					LinesChanged.Add(new LineChange { LineNumStart = sl.LineNumber, Delta = i.LineCountDelta, LinesChangedAtLineStart = i.OldSpan.Start - (int)sl.Start == 0 });
			}
			if (LinesChanged != null)
			{
				UpdateCurLines(LinesChanged.ToArray());
				// Resetting OldTopLine makes sure the next layout change is not skipped by the
				// unchanged-top check.
				OldTopLine = -1;
			}
		}

		double OldTopLine = -1;

		void v_LayoutChanged(object sender, TextViewLayoutChangedEventArgs e)
		{
			// Skips a layout change when the viewport top is unchanged and fewer than two lines
			// were reformatted, since the cached positions would not move.
			if (!bar.Element.IsLoaded || view.ViewportTop == OldTopLine && e.NewOrReformattedLines.Count < 2)
				return;
			UpdateCurLines(null);
		}

		List<LineLayout> lines = new List<LineLayout>();

		void UpdateCurLines(LineChange[] NewBuffers)
		{
			if (disposed)
				return;
			try
			{
				double PrevTopLine = view.ViewportTop;
				double PrevBottomLine = view.ViewportBottom;
				OldTopLine = PrevTopLine;
				if (!view.VisualElement.IsLoaded || !bar.Element.IsLoaded)
					return;
				var ControlScreenLocation = view.VisualElement.PointToScreen(new Point());
				var BarScreenLocation = bar.Element.PointToScreen(new Point());

				int nCurLine = -1;
				bool LinesWereUpdated = false;
				foreach (var curline in view.TextViewLines)
				{
					double Top = curline.TextTop, Bottom = curline.TextBottom;
					if (Top > PrevBottomLine) break;
					if (Bottom < PrevTopLine) continue;

					nCurLine++;
					// Converts view coordinates to bar coordinates: with TextTop 120, ViewportTop
					// 100, view at screen Y 50 and bar at screen Y 30, Top is 20 + 20 = 40.
					LineLayout LineInfo = new LineLayout()
					{
						Top = Top - PrevTopLine + (ControlScreenLocation.Y - BarScreenLocation.Y),
						Height = Bottom - Top,
						LineNumber = curline.Start.Snapshot.GetLineNumberFromPosition(curline.Start.Position),
					};

					// Entries that compare equal to the cached ones are kept, so the bar is only
					// notified when some line actually moved or changed.
					if (nCurLine < lines.Count)
					{
						LineLayout prevLine = lines[nCurLine];
						if (prevLine.Equals(LineInfo))
							continue;
					}

					LinesWereUpdated = true;
					if (nCurLine < lines.Count)
						lines[nCurLine] = LineInfo;
					else
						lines.Add(LineInfo);
				}

				// The pre-increment turns the last index into a count, and any cached entries
				// beyond it belong to lines no longer visible.
				if (lines.Count > ++nCurLine)
				{
					lines.RemoveRange(nCurLine, lines.Count - nCurLine);
					LinesWereUpdated = true;
				}

				// Also notifies when the buffer line counts changed, even if the visible layout
				// came out identical.
				if (LinesWereUpdated || NewBuffers != null)
					bar.OnDocumentLayoutChanged(NewBuffers, lines.ToArray());
			}
			catch (Exception ex) { Diagnostics2.DebugLog.LoudLogException(ex, "failed to translate editor line layout"); }
		}
	}
}
