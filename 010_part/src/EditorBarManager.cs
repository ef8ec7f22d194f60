/*
 * Docks WPF bars around an editor text view: each element is wrapped in a WinForms ElementHost and
 * handed to the EditorBarHost, and the returned IDisposable removes that host again. Elements that
 * are LayoutAwareElement also get a TextViewWatcher, which subscribes to the buffer's line events
 * and the view's events through COM connection points. The watcher pushes the pixel positions of
 * the visible lines to the element on creation, on every scroll change and on each edit that
 * changes the line count. It unsubscribes only when the element raises Disposed.
 */
using System;
using System.Threading;
using System.Windows.Forms.Integration;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using GalleRio.IntelliSense;


internal class EditorBarManager : IEditorBarManager {
	private const int DefaultBarSize = 21;
	private EditorBarHost mOwner;
	private readonly IVsTextView mTextView;

	public EditorBarManager(EditorBarHost owner, IVsTextView textView) {
		mOwner = owner;
		mTextView = textView;
	}

	public IDisposable AttachWpfBar(System.Windows.FrameworkElement el, bool stretchable) {
		var cookie = new BarHostState();
		cookie.owner = this;
		cookie.Host = new ElementHost { Child = el };

		// A LayoutAwareElement is sized by width and other elements by height; an unset size (NaN)
		// falls back to DefaultBarSize, so an auto-sized plain bar gets a host 21 pixels high.
		if (el is LayoutAwareElement) {
			if (double.IsNaN(el.Width)) {
				cookie.Host.Width = DefaultBarSize;
			} else {
				cookie.Host.Width = (int)el.Width;
			}
		} else if (double.IsNaN(el.Height)) {
			cookie.Host.Height = DefaultBarSize;
		} else {
			cookie.Host.Height = (int)el.Height;
		}

		mOwner.AddWinForm(cookie.Host, !(el is LayoutAwareElement), stretchable);

		var sizable = el as LayoutAwareElement;
		if (sizable != null) {
			// The watcher is not stored here; the Disposed handler it registers on the element
			// keeps it reachable.
			new EditorBarManager.TextViewWatcher(mTextView, sizable);
		}

		return new ActionDisposable(cookie.RemoveBar);
	}

	private sealed class BarHostState {
		public EditorBarManager owner;
		public ElementHost Host;
		internal void RemoveBar() { owner.mOwner.RemoveElement(Host); }
	}

	private class TextViewWatcher : IVsTextLinesEvents, IVsTextViewEvents {
		public TextViewWatcher(IVsTextView view, LayoutAwareElement owner) {
			mView = view;
			mElement = owner;
			view.GetBuffer(out this.mBuffer);

			var riid = typeof(IVsTextLinesEvents).GUID;
			((IConnectionPointContainer)mBuffer).FindConnectionPoint(ref riid, out mLinesConnectionPoint);
			mLinesConnectionPoint.Advise(this, out mLinesCookie);

			var riid2 = typeof(IVsTextViewEvents).GUID;
			((IConnectionPointContainer)view).FindConnectionPoint(ref riid2, out this.mViewConnectionPoint);
			this.mViewConnectionPoint.Advise(this, out this.mViewCookie);

			owner.Disposed += new EventHandler(this.OnElementDisposed);
			this.NotifyLayoutChanged(null);
		}

		private void OnElementDisposed(object sender, EventArgs e) {
			// Interlocked.Exchange clears each connection point before unadvising, so a second
			// Disposed event finds null and does not unadvise a cookie twice.
			var linesPoint = Interlocked.Exchange(ref mLinesConnectionPoint, null);
			if (linesPoint != null) linesPoint.Unadvise(this.mLinesCookie);

			var viewPoint = Interlocked.Exchange(ref this.mViewConnectionPoint, null);
			if (viewPoint != null) viewPoint.Unadvise(this.mViewCookie);
		}

		public void OnChangeLineText(TextLineChange[] changes, int last) {
			if (changes == null || changes.Length < 1) return;
			// Only the first change record is looked at, and edits whose end line stays the same
			// are ignored because they shift no lines.
			if (changes[0].iOldEndLine == changes[0].iNewEndLine) return;

			// Delta is the line delta. For example, replacing lines 10..12 with 10..15
			// gives +3.
			this.NotifyLayoutChanged(new LineChange[] { new LineChange() {LineNumStart = changes[0].iStartLine, Delta = changes[0].iNewEndLine - changes[0].iOldEndLine, LinesChangedAtLineStart = changes[0].iStartIndex == 0} });
		}

		public void OnChangeLineAttributes(int changeStartLine, int changeEndLine) { }

		private LineLayout[] GetLineLayout() {
			int visibleLines, firstVisibleLine, lineCount, lineHeight;

			// 1 selects the vertical scroll bar
			mView.GetScrollInfo(1, out int minUnit, out int maxUnit, out visibleLines, out firstVisibleLine);
			mBuffer.GetLineCount(out lineCount);

			// The cached layout is reused while the first visible line, the visible-line count and
			// the buffer's line count are all unchanged, so scroll notifications without movement
			// cost no per-line queries.
			if (mVisibleLines == visibleLines && this.mFirstVisibleLine == firstVisibleLine && this.mLineCount == lineCount && this.mCachedLayout != null) {
				return mCachedLayout;
			}

			this.mVisibleLines = visibleLines;
			this.mFirstVisibleLine = firstVisibleLine;
			this.mLineCount = lineCount;

			// The three cache keys are stored before the line height is queried; if that query
			// fails, null is returned and the element gets no notification.
			if (ErrorHandler.Failed(mView.GetLineHeight(out lineHeight))) {
				Diagnostics.Log.Info("Failed to query line height");
				return null;
			}

			POINT[] pos = new POINT[1];
			var result = new LineLayout[visibleLines];

			for (int i = 0; i < visibleLines; i++) {
				// If a line's position cannot be read, the array is cut to the lines gathered so
				// far; for example, a failure at i = 10 leaves entries for the first ten visible
				// lines only.
				if (ErrorHandler.Failed(mView.GetPointOfLineColumn(mFirstVisibleLine + i, 0, pos))) {
					Array.Resize(ref result, i);
					break;
				}
				result[i] = new LineLayout() { LineNumber = mFirstVisibleLine + i, Top = pos[0].y, Height = lineHeight };
			}

			return mCachedLayout = result;
		}

		private void NotifyLayoutChanged(LineChange[] changes) {
			var layout = this.GetLineLayout();
			if (layout != null) mElement.OnDocumentLayoutChanged(changes, layout);
		}

		public void OnSetFocus(IVsTextView view) { }
		public void OnKillFocus(IVsTextView view) { }
		public void OnSetBuffer(IVsTextView view, IVsTextLines textLines) { }
		public void OnChangeScrollInfo(IVsTextView view, int nBar, int nScrollMin, int nScrollMax, int nPage, int nPos) {
			this.NotifyLayoutChanged(null);
		}

		public void OnChangeCaretLine(IVsTextView view, int newLine, int oldLine) { }

		private IVsTextView mView;
		private LayoutAwareElement mElement;
		private IVsTextLines mBuffer;
		private uint mLinesCookie;
		private uint mViewCookie;
		private IConnectionPoint mLinesConnectionPoint;
		private IConnectionPoint mViewConnectionPoint;
		private int mVisibleLines, mFirstVisibleLine, mLineCount;
		private LineLayout[] mCachedLayout;
		private const int ReservedValue = 1;
	}
}
