/*
 * Turns the backend's tracked ranges into text marker tags drawn with the refactoring marker
 * format. Each GetTags call asks the backend for tags that intersect the requested spans and maps
 * each tracked span onto the snapshot of the first requested span. A backend refresh is re-raised
 * as TagsChanged so the editor asks for tags again.
 */
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Collections.Generic;
using System.Linq;

class RefactorTag : TextMarkerTag
{
	public RefactorTag() : base(RefactorMarkerFormat.TagTypeName) { }
}

class RefactorTagger : ITagger<RefactorTag>
{
	SmartTagBackend _Model;

	public RefactorTagger(SmartTagBackend backend)
	{
		_Model = backend;

		_Model.RefreshRequested += (s, e) =>
		{
			TagsChanged?.Invoke(s, e);
		};
	}

#pragma warning disable 67
	public event EventHandler<SnapshotSpanEventArgs> TagsChanged;
#pragma warning restore 67

	public IEnumerable<ITagSpan<RefactorTag>> GetTags(NormalizedSnapshotSpanCollection spans)
	{
		// With no spans there is no snapshot to map onto, so an empty result is returned first.
		if (spans.Count == 0)
			return Enumerable.Empty<ITagSpan<RefactorTag>>();

		var snapshot = spans[0].Snapshot;
		// ToArray runs the mapping at once instead of when the editor enumerates the result.
		return _Model.FindIntersectingTags(spans, true).Select(r => new RefactorTagSpan(new RefactorTag(), r, snapshot)).ToArray();
	}

	class RefactorTagSpan : ITagSpan<RefactorTag>
	{
		private RefactorTag _tag;
		private SnapshotSpan _span;

		public RefactorTagSpan(RefactorTag tag, SmartTagBackend.TrackedTag range, ITextSnapshot snapshot)
		{
			_tag = tag;
			this._span = range.trackingSpan.GetSpan(snapshot);
		}

		public SnapshotSpan Span
		{
			get { return _span; }
		}

		public RefactorTag Tag
		{
			get { return _tag; }
		}
	};
}
