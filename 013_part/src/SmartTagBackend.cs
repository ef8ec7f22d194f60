/*
 * Keeps the smart tags of one text view and asks the editor to redraw them. Static tags are
 * replaced as a whole list by SetStaticTags. Dynamic tags are keyed by the tag object and added,
 * updated or removed one at a time. lastUIElement marks the single dynamic tag picked for manual
 * display. Every mutator posts its work to the GUI synchronization context captured at
 * construction, and each change ends by raising RefreshRequested over the whole snapshot;
 * FindIntersectingTags then serves the tagger's queries. One backend is stored per buffer through
 * GetOrCreate, and exceptions raised in posted work are handed to the attached manager.
 */
using GalleRio;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using System.Threading;
using System.Collections.Generic;
using System.Windows.Forms;
using System;

class SmartTagBackend : IUniversalSmartTagBackend {
  #region Initialization
  /// <summary>
  /// Creating a WinForms control installs a WinForms synchronization context on the current thread
  /// if none is there, so the constructor must run on the GUI thread. On a thread without one it
  /// throws.
  /// </summary>
  public SmartTagBackend(ITextView targetView) {
    using (Control control = new Control()) {
      control.CreateControl();
      guiSynchronizationContext = SynchronizationContext.Current;
      if (guiSynchronizationContext == null) throw new Exception("Cannot get synchronization context of the GUI thread");
    }

    textView = targetView;
  }

  public void SetStaticTags(IEnumerable<IStaticSmartTag> tags) {
    guiSynchronizationContext.Post(delegate(object param) {
      try {
        List<TrackedTag> newUI = new List<TrackedTag>();

        ITextSnapshot snapshot = textView.TextSnapshot;
        if (tags != null) foreach (IStaticSmartTag tag in tags) {
            int start = Math.Min(tag.InitialOffset, snapshot.Length);
            int len = tag.InitialLength;
            // Clamps a tag that runs past the end of the current snapshot. For example, offset 90
            // and length 20 on a 100-char snapshot gives length 10. An offset beyond the snapshot
            // length is moved to its end, giving an empty span.
            if (start + tag.InitialLength > snapshot.Length) len = snapshot.Length - start;
            // EdgeInclusive tracking lets the tag span grow when text is typed at either of its
            // edges.
            TrackedTag trackedTag = new TrackedTag(tag, snapshot.CreateTrackingSpan(new SnapshotSpan(snapshot, start, len).Span, SpanTrackingMode.EdgeInclusive));

            // When a tag reports removal it is flagged so that Intersects skips it, and a redraw
            // is scheduled.
            tag.TagRemoved += trackedTag.HandleTagRemoved;
            tag.TagRemoved += RefreshUI;
            newUI.Add(trackedTag);
          }

        // The list is swapped atomically, so a concurrent FindIntersectingTags sees either the old
        // list or the new one. The replaced tags are disposed only after the swap.
        List<TrackedTag> removed = Interlocked.Exchange(ref this.elementsOnTheScreen, newUI);
        foreach (TrackedTag elt in removed) elt.Dispose();

        RefreshUI();
      }
      catch (Exception ex) {
        if (Component != null) Component.OnBackendException(ex);
      }
    }, null);
  }
  #endregion

  #region Dynamic tags UI removal
  public void RemoveDynamicTag(IUniversalSmartTag token) {
    if (token == null) return;

    guiSynchronizationContext.Post(delegate(object param) {
      try {
        TrackedTag uie;
        // Unknown tokens are ignored. If the removed tag was the one picked for manual display,
        // that choice is cleared so no disposed tag is returned.
        if (!dynamicTagElements.TryGetValue(token, out uie)) return;

        if (uie == lastUIElement) lastUIElement = null;
        dynamicTagElements.Remove(token);
        token.Dispose();
        RefreshUI();
      }
      catch (Exception ex) {
        if (Component != null) Component.OnBackendException(ex);
      }
    }, null);
  }
  #endregion

  #region Add and Update methods
  /// <summary>
  /// Event-handler form of the refresh. TagRemoved may fire on any thread, so the refresh is
  /// re-posted to the GUI context.
  /// </summary>
  void RefreshUI(object sender, EventArgs args) {
    guiSynchronizationContext.Post(delegate(object param) {
      RefreshUI();
    }, null);
  }

  void RefreshUI() {
    try {
      ITextSnapshot snapshot = textView.TextSnapshot;
      if (snapshot != null) RefreshRequested?.Invoke(this, new SnapshotSpanEventArgs(new SnapshotSpan(snapshot, 0, snapshot.Length)));
    }
    catch (Exception ex) {
      if (Component != null) Component.OnBackendException(ex);
    }
  }

  public void AddDynamicTag(IUniversalSmartTag token, FlatSpan span) {
    if (token == null) return;

    guiSynchronizationContext.Post(delegate(object param) {
      try {
        // A duplicate add is ignored and does not move the span; UpdateDynamicTag does that.
        if (dynamicTagElements.ContainsKey(token))
          return;

        ITextSnapshot snapshot = textView.TextSnapshot;
        // A newly added dynamic tag is never hidden. It becomes the manual-display tag unless it
        // opts out of highlighting, replacing any earlier choice.
        TrackedTag uie = new TrackedTag(token, snapshot.CreateTrackingSpan(new SnapshotSpan(snapshot, span.Start, span.Length).Span, SpanTrackingMode.EdgeInclusive), false);
        dynamicTagElements[token] = uie;
        if (!(token is IDynamicTagWithoutHighlighting))
          lastUIElement = uie;

        RefreshUI();
      }
      catch (Exception ex) {
        if (Component != null) Component.OnBackendException(ex);
      }
    }, null);
  }

  public void UpdateDynamicTag(IUniversalSmartTag token, FlatSpan span, bool isHidden) {
    if (token == null) return;

    guiSynchronizationContext.Post(delegate(object param) {
      try {
        TrackedTag existingUI;
        if (!dynamicTagElements.TryGetValue(token, out existingUI)) return;

        // A visible update takes the manual-display slot if it already held it, if it was hidden
        // before, or if the slot is empty. For example, when tag A holds the slot and visible tag
        // B is updated, B does not take it.
        bool keepVisible = false;
        if (lastUIElement == existingUI) {
          lastUIElement = null;
          keepVisible = true;
        }

        bool wasHidden = (existingUI != null && existingUI.IsHidden);
        // Disposing the old wrapper would dispose the token itself, and that same token is then
        // wrapped again below, so the old wrapper is disposed only if it holds a different tag.
        if (existingUI != null && existingUI.Tag != token) existingUI.Dispose();
        ITextSnapshot snapshot = textView.TextSnapshot;
        TrackedTag uie = new TrackedTag(token, snapshot.CreateTrackingSpan(new SnapshotSpan(snapshot, span.Start, span.Length).Span, SpanTrackingMode.EdgeInclusive), isHidden);
        dynamicTagElements[token] = uie;
        if (!isHidden) {
          if (keepVisible || wasHidden || (lastUIElement == null)) {
            lastUIElement = uie;
          }
        }

        RefreshUI();
      }
      catch (Exception ex) {
        if (Component != null) Component.OnBackendException(ex);
      }
    }, null);
  }
  #endregion

  #region Attach and Detach the provider
  public void AttachProvider(IUniversalSmartTagManager component) {
    Component = component;
    component.OnBackendAttached(this);
  }
  public void DetachProvider() {
    if (Component != null) Component.OnBackendDetached();
    Component = null;
  }
  #endregion

  #region Global client data and helpers

  /// <summary>
  /// Reuses the backend stored in the buffer's property bag, so views sharing a buffer share one
  /// backend and the view argument matters only on first creation. A stored object of another type
  /// is removed and replaced.
  /// </summary>
  public static SmartTagBackend GetOrCreate(ITextView view, Microsoft.VisualStudio.Text.ITextBuffer buffer) {
    if (buffer.Properties.ContainsProperty(typeof(IUniversalSmartTagBackend))) {
      SmartTagBackend client = buffer.Properties.GetProperty(typeof(IUniversalSmartTagBackend)) as SmartTagBackend;
      if (client != null) return client;
      else buffer.Properties.RemoveProperty(typeof(IUniversalSmartTagBackend));
    }

    SmartTagBackend client1 = new SmartTagBackend(view);
    buffer.Properties.AddProperty(typeof(IUniversalSmartTagBackend), client1);
    return client1;
  }

  /// <summary>
  /// Pairs a smart tag with its tracking span. Disposing this wrapper disposes the wrapped tag.
  /// </summary>
  public class TrackedTag : IDisposable {
    public TrackedTag(IUniversalSmartTag uiPiece, ITrackingSpan spanToSkip, bool manual = false) {
      Tag = uiPiece;
      trackingSpan = spanToSkip;
      IsHidden = manual;
    }

    public void Dispose() {
      Tag.Dispose();
    }

    public SmartTagActionSet CreateActions(ITextSnapshot snapshot) {
      return new SmartTagActionSet(Tag);
    }

    public bool IsRemoved { get; private set; }
    public readonly ITrackingSpan trackingSpan;
    public readonly IUniversalSmartTag Tag;
    public readonly bool IsHidden;
    public void HandleTagRemoved(object sender, EventArgs args) {
      IsRemoved = true;
    }

    /// <summary>
    /// Removed or hidden tags never match. Otherwise the tracked span is mapped onto each query
    /// span's snapshot before the overlap test.
    /// </summary>
    public bool Intersects(IEnumerable<SnapshotSpan> spans) {
      if (IsRemoved || IsHidden)
        return false;

      foreach (SnapshotSpan span in spans)
        if (trackingSpan.GetSpan(span.Snapshot).IntersectsWith(span.Span))
          return true;
      return false;
    }
  }

  /// <summary>
  /// With manualCompletionOnly set, only the manual-display tag is considered. Otherwise static
  /// tags are listed first, followed by dynamic ones.
  /// </summary>
  public List<TrackedTag> FindIntersectingTags(IEnumerable<SnapshotSpan> spans, bool manualCompletionOnly = false) {
    List<TrackedTag> ret = new List<TrackedTag>();

    if (manualCompletionOnly) {
      TrackedTag l = lastUIElement;
      if (l != null && l.Intersects(spans))
        ret.Add(l);
    } else {
      if (elementsOnTheScreen != null) {
        foreach (TrackedTag elt in elementsOnTheScreen)
          if (elt.Intersects(spans))
            ret.Add(elt);
      }

      foreach (TrackedTag elt in dynamicTagElements.Values)
        if (elt.Intersects(spans))
          ret.Add(elt);
    }

    return ret;
  }

  internal List<TrackedTag> GetTagsInSpan(SnapshotSpan span) {
    return FindIntersectingTags(new SnapshotSpan[] { span });
  }

  #endregion

  #region Updating the screen on document changes
  public event EventHandler<SnapshotSpanEventArgs> RefreshRequested;
  #endregion

  #region Fields
  SynchronizationContext guiSynchronizationContext;
  IUniversalSmartTagManager Component;

  readonly ITextView textView;

  List<TrackedTag> elementsOnTheScreen = new List<TrackedTag>();
  /// <summary>
  /// Keyed by the tag object itself, so adding the same tag twice is detected, and update or
  /// removal finds the tag's wrapper.
  /// </summary>
  readonly Dictionary<IUniversalSmartTag, TrackedTag> dynamicTagElements = new Dictionary<IUniversalSmartTag, TrackedTag>();
  TrackedTag lastUIElement;
  #endregion
}
