/*
 * Implements the smart tag backend that a tag manager drives: it stores two kinds of tags, wraps
 * them as editor smart tags and reports them through GetTags. Static tags arrive as a whole list
 * through SetStaticTags, which swaps the list under a lock, while dynamic tags are added, updated
 * and removed one at a time. Each change is posted to the synchronization context captured in the
 * constructor, where TagsChanged is raised for the full snapshot so the editor queries again.
 * BackendSmartTag adapts a source tag's actions to the editor's action interface and records when
 * the source tag reports removal. Exceptions raised while refreshing go to the attached manager,
 * if there is one.
 */
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GalleRio;

//A tag that represents a visualizable and actionable adornment
internal class SpanSmartTag : SmartTag
{
    public readonly SnapshotSpan Span;

    public SpanSmartTag(SmartTagType type, ReadOnlyCollection<Microsoft.VisualStudio.Language.Intellisense.SmartTagActionSet> actionSets,
        SnapshotSpan span) : base(type, actionSets)
    {
        Span = span;
    }
}

//A tag that represents a visualizable and actionable adornment
internal class BackendSmartTag : SpanSmartTag
{
    public readonly IUniversalSmartTag Tag;
    public readonly bool IsPersistent;
    /// <summary>
    /// Set once the source tag raises TagRemoved and never cleared; GetTags skips such tags.
    /// </summary>
    bool _removed;
    public BackendSmartTag(SnapshotSpan span, IUniversalSmartTag staticTag, bool isPersistent = false) : 
        base(staticTag.IsEphemeral ? SmartTagType.Ephemeral : SmartTagType.Factoid, GetActionSets(staticTag), span)
    {
        Tag = staticTag;
        IsPersistent = isPersistent;
    }

    /// <summary>
    /// Always yields exactly one action set, which is empty when the source tag has no actions,
    /// with each action wrapped in an adapter.
    /// </summary>
    static ReadOnlyCollection<Microsoft.VisualStudio.Language.Intellisense.SmartTagActionSet> GetActionSets(IUniversalSmartTag staticTag)
    {
        List<Microsoft.VisualStudio.Language.Intellisense.SmartTagActionSet> actionSets = new List<Microsoft.VisualStudio.Language.Intellisense.SmartTagActionSet>();
        List<ISmartTagAction> Actions = new List<ISmartTagAction>();
        if (staticTag.Actions != null)
            foreach (var a in staticTag.Actions)
                Actions.Add(new ActionAdapter(a));
        var actionSet = new Microsoft.VisualStudio.Language.Intellisense.SmartTagActionSet(Actions.AsReadOnly());
        actionSets.Add(actionSet);
        return actionSets.AsReadOnly();
    }

    public bool IsRemoved => _removed;
    internal void OnTagRemoved(object sender, EventArgs e)
    {
        _removed = true;
    }

    class ActionAdapter : ISmartTagAction
    {
        ImageSource _image;
        IUniversalSmartTagAction _action;

        public ActionAdapter(IUniversalSmartTagAction action)
        {
            this._action = action;
        }

        /// <summary>
        /// Null means these actions carry no nested action sets.
        /// </summary>
        public ReadOnlyCollection<Microsoft.VisualStudio.Language.Intellisense.SmartTagActionSet> ActionSets => null;

        /// <summary>
        /// Underscores are doubled because WPF menu text treats a single underscore as an
        /// access-key marker; "Save_As" shows as written only when passed as "Save__As".
        /// </summary>
        public string DisplayText => (_action.Text ?? "").Replace("_", "__");

        /// <summary>
        /// Converts the System.Drawing image to a WPF bitmap once, by saving it as PNG into a
        /// memory stream and decoding that stream, then caches it; when the action has no image the
        /// result is null and the action is asked again on the next read.
        /// </summary>
        public ImageSource Icon
        {
            get
            {
                if (_image != null)
                    return _image;
                var image = _action.Image;
                if (image != null)
                {
                    BitmapImage bmImage = new BitmapImage();
                    bmImage.BeginInit();
                    var ms = new MemoryStream();
                    image.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    ms.Seek(0, SeekOrigin.Begin);
                    bmImage.StreamSource = ms;
                    bmImage.EndInit();
                    _image = bmImage;
                }
                return _image;
            }
        }

        public void Invoke()
        {
            _action.Invoke(); 
        }

        public bool IsEnabled => _action.Enabled;

    }
}

internal class UniversalSmartTagBackend : ITagger<SpanSmartTag>, IUniversalSmartTagBackend, IDisposable
{
    ITextView _view;
    Microsoft.VisualStudio.Text.ITextBuffer _buffer;
    EventHandler<SnapshotSpanEventArgs> _tagsChanged;
    IUniversalSmartTagManager _tagProvider;

    /// <summary>
    /// Static tags from the last SetStaticTags call; the list is replaced wholesale, not edited in
    /// place.
    /// </summary>
    List<BackendSmartTag> Tags = new List<BackendSmartTag>();
    readonly object TagsLock = new object();

    /// <summary>
    /// Dynamic tags keyed by their source tag, written only from callbacks posted to the captured
    /// context.
    /// </summary>
    Dictionary<IUniversalSmartTag, SpanSmartTag> DynamicTags = new Dictionary<IUniversalSmartTag, SpanSmartTag>();

    /// <summary>
    /// Context that every change notification is posted to, so handlers run on the thread that
    /// built the backend.
    /// </summary>
    readonly SynchronizationContext _syncContext;

    public UniversalSmartTagBackend(ITextView view, Microsoft.VisualStudio.Text.ITextBuffer buffer)
    {
        _view = view;
        _buffer = buffer;

        // Creating a Windows Forms control installs a Windows Forms synchronization context on the
        // current thread when none is set, so SynchronizationContext.Current becomes usable; if it
        // is still null the constructor throws.
        using (var trick = new System.Windows.Forms.Control()) // trick to get synchornization context of the GUI thread
        { 
            trick.CreateControl();
            _syncContext = SynchronizationContext.Current;
            if (_syncContext == null) throw new Exception("Cannot get synchronization context of the GUI thread");
        }
    }

    /// <summary>
    /// Returns static tags first, then dynamic ones, skipping removed and persistent tags. A tag is
    /// included when it intersects a requested span or lies on a different snapshot than that span,
    /// so tags are still reported after the snapshot moves on; a tag is added once per requested
    /// span that matches.
    /// </summary>
    public IEnumerable<ITagSpan<SpanSmartTag>> GetTags(NormalizedSnapshotSpanCollection spans)
    {
        List<ITagSpan<SpanSmartTag>> smartTagList = new List<ITagSpan<SpanSmartTag>>();

        foreach (SnapshotSpan curSpan in spans)
        {
            lock (Tags)
            {
                foreach (var tagInfo in Tags)
                {
                    if (tagInfo.IsRemoved || tagInfo.IsPersistent) continue;
                    if (curSpan.Snapshot != tagInfo.Span.Snapshot || curSpan.IntersectsWith(tagInfo.Span))
                        smartTagList.Add(new TagSpan<SpanSmartTag>(tagInfo.Span, tagInfo));
                }

            }
        }

        foreach (var pair in DynamicTags)
        {
            // Every value stored in DynamicTags is created as a BackendSmartTag, so this cast
            // yields a non-null tag.
            var tag = pair.Value as BackendSmartTag;
            if (tag.IsPersistent) continue;
            foreach (var span in spans)
                if (span.Snapshot != pair.Value.Span.Snapshot || span.IntersectsWith(pair.Value.Span))
                    smartTagList.Add(new TagSpan<SpanSmartTag>(pair.Value.Span, pair.Value));
        }

        return smartTagList;
    }


    #region Event Handlers

    ///This method raises the TagsChanged event for the whole current snapshot.
    private void OnStaticTag(object dummy)
    {
        try
        {
            ITextSnapshot snapshot = _view.TextSnapshot;
            _tagsChanged?.Invoke(this, new SnapshotSpanEventArgs(new SnapshotSpan(snapshot, 0, snapshot.Length)));
        }
        catch (Exception ex)
        {
            _tagProvider?.OnBackendException(ex);
        }
    }

    #endregion

    /// <summary>
    /// Add and remove repeat a compare-and-swap until no other thread changed the delegate between
    /// the read and the exchange, so concurrent subscriptions are not lost.
    /// </summary>
    public event EventHandler<SnapshotSpanEventArgs> TagsChanged
    {
        add
        {
            EventHandler<SnapshotSpanEventArgs> prevHandler;
            EventHandler<SnapshotSpanEventArgs> newHandler;
            do
            {
                prevHandler = this._tagsChanged;
                newHandler = (EventHandler<SnapshotSpanEventArgs>)Delegate.Combine(prevHandler, value);
            } while (Interlocked.CompareExchange<EventHandler<SnapshotSpanEventArgs>>(
                ref this._tagsChanged, newHandler, prevHandler) != prevHandler);
        }
        remove
        {
            EventHandler<SnapshotSpanEventArgs> prevHandler;
            EventHandler<SnapshotSpanEventArgs> newHandler;
            do
            {
                prevHandler = this._tagsChanged;
                newHandler = (EventHandler<SnapshotSpanEventArgs>)Delegate.Remove(prevHandler, value);
            } while (Interlocked.CompareExchange<EventHandler<SnapshotSpanEventArgs>>(
                ref this._tagsChanged, newHandler, prevHandler) != prevHandler);
        }
    }

    public void Dispose()
    {
    }

    /// <summary>
    /// Stores the manager that receives exceptions from later refreshes, then tells it that this
    /// backend is attached.
    /// </summary>
    public void AttachProvider(IUniversalSmartTagManager provider)
    {
        _tagProvider = provider;
        provider.OnBackendAttached(this);
    }

    /// <summary>
    /// Notifies the current manager, if any, before clearing it; after that, refresh exceptions are
    /// dropped silently.
    /// </summary>
    public void DetachProvider()
    {
        _tagProvider?.OnBackendDetached();
        _tagProvider = null;
    }

    /// <summary>
    /// Builds the new list against the snapshot current at call time and clamps each span into it:
    /// with a snapshot of length 100, offset 95 and length 10 give the span 95 to 100, and offset
    /// 120 gives start 100 with length 0.
    /// </summary>
    public void SetStaticTags(IEnumerable<IStaticSmartTag> smartTags)
    {
        var newTags = new List<BackendSmartTag>();
        var snapshot = _view.TextSnapshot;
        if (smartTags != null)
        {
            foreach(var tag in smartTags)
            {
                int start = Math.Min(tag.InitialOffset, snapshot.Length);
                int len = tag.InitialLength;
                if (start + tag.InitialLength > snapshot.Length)
                    len = snapshot.Length - start;
                BackendSmartTag t =new BackendSmartTag(new SnapshotSpan(snapshot, start, len), tag);
                // On removal the wrapper is marked removed and a full refresh is posted so the
                // editor drops it.
                tag.TagRemoved += t.OnTagRemoved;
                tag.TagRemoved += TagRequestedEventHandler;
                newTags.Add(t);
            }
        }

        List<BackendSmartTag> oldTags;
        // Only the reference swap is locked; disposing the old list and posting the refresh happen
        // outside the lock.
        lock (TagsLock)
        {
            oldTags = Tags;
            Tags = newTags;
        }

        // The source tags of the replaced list are disposed once they are swapped out.
        foreach (var tag in oldTags) tag.Tag.Dispose();
        //Fire a fake event that the text buffer has changed in the current snapshot
        _syncContext.Post(_ =>
        {
            // The posted refresh covers the snapshot captured at the start of the call, not the
            // view's snapshot when the callback runs.
            try
            {
                _tagsChanged?.Invoke(this, new SnapshotSpanEventArgs(new SnapshotSpan(snapshot, 0, snapshot.Length)));
            }
            catch (Exception ex)
            {
                _tagProvider?.OnBackendException(ex);
            }
        }, null);
    }

    private void TagRequestedEventHandler(object sender, EventArgs e)
    {
        _syncContext.Post(OnStaticTag, null);
    }

    /// <summary>
    /// Removal is posted to the captured context and a null tag is ignored; a tag that is not
    /// present is ignored when the callback runs, with no TagsChanged raised.
    /// </summary>
    public void RemoveDynamicTag(IUniversalSmartTag tag)
    {
        if (tag == null)
            return;
        _syncContext.Post(DoRemoveDynamicTag, tag);
    }

    private void DoRemoveDynamicTag(object tag)
    {
        try
        {
            var staticTag = tag as IUniversalSmartTag;
            SpanSmartTag actionSet;
            if (!DynamicTags.TryGetValue(staticTag, out actionSet))
                return;
            DynamicTags.Remove(staticTag);


            ITextSnapshot snapshot = _view.TextSnapshot;
            _tagsChanged?.Invoke(this, new SnapshotSpanEventArgs(new SnapshotSpan(snapshot, 0, snapshot.Length)));
        }
        catch (Exception ex)
        {
            _tagProvider?.OnBackendException(ex);
        }


    }

    /// <summary>
    /// Posts the add; a tag that is already present is left as is, so changing its span needs
    /// UpdateDynamicTag.
    /// </summary>
    public void AddDynamicTag(IUniversalSmartTag tag, FlatSpan span)
    {
        if (tag == null)
            return;
        _syncContext.Post(_ => DoAddDynamicTag(tag, span), null);
    }

    private void DoAddDynamicTag(IUniversalSmartTag staticTag, FlatSpan span)
    {
        try
        {
            if (DynamicTags.ContainsKey(staticTag))
                return;

            var snapshot = _view.TextSnapshot;
            // The span is not clamped, so an offset or length beyond the current snapshot throws
            // inside the try and is reported to the manager.
            DynamicTags[staticTag] = new BackendSmartTag(new SnapshotSpan(snapshot, span.Start, span.Length), staticTag);

            _tagsChanged?.Invoke(this, new SnapshotSpanEventArgs(new SnapshotSpan(snapshot, 0, snapshot.Length)));
        }
        catch (Exception ex)
        {
            _tagProvider?.OnBackendException(ex);
        }
    }


    /// <summary>
    /// Replaces the wrapper of a tag that was already added, giving it a new span and persistence
    /// flag; a tag not yet added is ignored. Marking it persistent hides it from GetTags while
    /// keeping it registered.
    /// </summary>
    public void UpdateDynamicTag(IUniversalSmartTag tag, FlatSpan span, bool isPersistent)
    {
        if (tag == null)
            return;
        _syncContext.Post(_ => DoUpdateTags(tag, span, isPersistent), null);
    }

    private void DoUpdateTags(IUniversalSmartTag staticTag, FlatSpan span, bool isPersistent)
    {
        try
        {
            if (!DynamicTags.ContainsKey(staticTag))
                return;
            var snapshot = _view.TextSnapshot;
            DynamicTags[staticTag] = new BackendSmartTag(new SnapshotSpan(snapshot, span.Start, span.Length), staticTag, isPersistent);
            _tagsChanged?.Invoke(this, new SnapshotSpanEventArgs(new SnapshotSpan(snapshot, 0, snapshot.Length)));

        }
        catch (Exception ex)
        {
            _tagProvider?.OnBackendException(ex);
        }

    }
}
