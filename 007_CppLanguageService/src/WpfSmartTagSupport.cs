/*
 * Coordinates smart tags between the language engine and whichever backend is attached.
 * CompositeSmartTag presents several tags as one. SmartTagManager holds static tags until a
 * backend attaches and keeps one live error tip that follows the caret. It also keeps a bounded
 * queue of change-driven tags, updates them on each UpdateTags call, and passes adds, updates and
 * removals on to the backend when one is present.
 */
using System;
using System.Collections.Generic;
using GalleRio;
using System.Linq;
using System.Threading;

class CompositeSmartTag : IStaticSmartTag
{
	IStaticSmartTag[] _Tags;
	public CompositeSmartTag(params IStaticSmartTag[] subTags)
	{
		// Position and flags are read from _Tags[0], so an empty array is rejected here.
		if (subTags == null || subTags.Length == 0)
			throw new ArgumentException("Composite smart tag must have at least one child tag");
		this._Tags = subTags;
		// A removal in any child raises the composite's TagRemoved with the composite as sender,
		// so listeners see only this object.
		foreach (IStaticSmartTag t1 in this._Tags)
			t1.TagRemoved += (sender, e) => 
				{
					if (TagRemoved != null)
						TagRemoved(this, e);
				};
	}

	public int InitialOffset { get { return _Tags[0].InitialOffset; } }
	public int InitialLength { get { return _Tags[0].InitialLength; } }

	public bool IsEphemeral { get { return _Tags[0].IsEphemeral; } }

	/// <summary>
	/// Yields each child's actions in child order, lazily on each enumeration.
	/// </summary>
	public IEnumerable<IUniversalSmartTagAction> Actions
	{
		get {
			foreach (IStaticSmartTag t1 in _Tags)
				foreach (var t2 in t1.Actions)
					yield return t2;
		}
	}

	public void Dispose()
	{
		foreach (var t1 in _Tags)
			t1.Dispose();
	}

	public event EventHandler TagRemoved;
}


class SmartTagManager : IUniversalSmartTagManager
{
	// fields
	IUniversalSmartTagBackend _CurrentBackend;
	readonly SmartTagFactory _TagFactory;
	readonly EngineLogger.ILogScope _Diag;
	readonly CppLanguageEngine _Service;
	/// <summary>
	/// This flag is static, so all manager instances share it; it turns true on the first
	/// OnBackendAttached call, even one that passes null.
	/// </summary>
	static bool _SmartTagBackendSetEver = false;
	ActiveSmartTag _LiveErrorTip;
	/// <summary>
	/// Static tags waiting for a backend; null once they have been handed over.
	/// </summary>
	List<IStaticSmartTag> _StaticSmartTags;
	DateTime _WhenLaunched = DateTime.Now;
	/// <summary>
	/// Ordered oldest first; UpdateTags trims from the front when the count exceeds
	/// MaxChangeDrivenTags.
	/// </summary>
	LinkedList<ChangeDrivenSmartTag> _ChangeDrivenTags = new LinkedList<ChangeDrivenSmartTag>();

	// ctor
	public SmartTagManager(CppLanguageEngine service, SmartTagFactory tagFactory, EngineLogger.ILogScope diag)
	{
		_TagFactory = tagFactory;
		_Diag = diag;
		_Service = service;
	}

	// smart tag service implementation
	public void OnBackendAttached(IUniversalSmartTagBackend newBackend)
	{
		_CurrentBackend = newBackend;
		_SmartTagBackendSetEver = true;
		if (newBackend != null)
		{
			// Takes and clears the pending list in one atomic step, so a stored list reaches a
			// backend at most once.
			var staticTags = Interlocked.Exchange(ref _StaticSmartTags, null);
			if (staticTags != null)
				newBackend.SetStaticTags(staticTags);
		}
	}

	public void OnBackendDetached()
	{
		_CurrentBackend = null;
	}

	internal void ScheduleStaticTagUpdate(List<IStaticSmartTag> newTags)
	{
		// The work runs through PostToUi; with no backend the list is stored for OnBackendAttached
		// and replaces any earlier pending list.
		_Service.PostToUi(new System.Threading.ThreadStart(delegate
		{
			var cb = _CurrentBackend;
			if (cb != null)
				cb.SetStaticTags(newTags);
			else
			{
				_StaticSmartTags = newTags;
				// A reset is offered only when no backend has ever attached and at least 30
				// seconds have passed since this manager was constructed.
				if (!_SmartTagBackendSetEver && (DateTime.Now - _WhenLaunched).TotalSeconds >= 30)	// i.e. it did not work after 30 seconds
					_Service.OfferSmartTagReset();
			}
		}));
	}

	/// <summary>
	/// Does not dispose the tag; it only detaches it from the backend and from the change-driven
	/// queue.
	/// </summary>
	public void RemoveDynamicTag(IUniversalSmartTag tag)
	{
		var cb = _CurrentBackend;
		if (cb != null)
			cb.RemoveDynamicTag(tag);
		if (tag is ChangeDrivenSmartTag)
			_ChangeDrivenTags.Remove(tag as ChangeDrivenSmartTag);
	}

	public void UpdateTags(Microsoft.VisualStudio.Package.Source ctx, ISourceText caret)
	{
		IUniversalSmartTagBackend callback = _CurrentBackend;

		if (_LiveErrorTip != null)
		{
			ChangeStatus r;
			SpanUpdate updateInProgress;
			try
			{
				// A tip that throws is treated as Die, so it is still removed and disposed below.
				r = _LiveErrorTip.NotifyCaretMovement(ctx, caret, out updateInProgress);
			}
			catch (Exception exc)
			{
				_Diag.LogException(exc, "while updating current smart tag");
				r = ChangeStatus.Die;
				updateInProgress = default(SpanUpdate);
			}
			
			// independently of exceptions, do our best to integrate with the framework because a failure to do so can damage framework performance
			try
			{
				switch (r)
				{
				case ChangeStatus.Die:
					if (callback != null)
						callback.RemoveDynamicTag(_LiveErrorTip);
					_LiveErrorTip.Dispose();
					_LiveErrorTip = null;
					break;
				case ChangeStatus.PermanentFixupInProgress:
				case ChangeStatus.Live:
					if (callback != null)
						callback.UpdateDynamicTag(_LiveErrorTip, updateInProgress.Span, r == ChangeStatus.PermanentFixupInProgress);
					break;
				}
			}
			catch (Exception exc)
			{
				_Diag.LogException(exc, "while committing smart tag update");
			}
		}

		try
		{
			bool wasChangeDrivenTagUpdated = false;
			if (_ChangeDrivenTags.Count > 0)
			{
				// iterate from oldest to newest and update - older ones may block concurrent update of newer ones who may then go away...
				List<LinkedListNode<ChangeDrivenSmartTag>> removeThese = new List<LinkedListNode<ChangeDrivenSmartTag>>();
				// Dead nodes are collected and removed after the loop, because removing pTag
				// inside it would clear its Next link and end the walk early.
				for (LinkedListNode<ChangeDrivenSmartTag> pTag = _ChangeDrivenTags.First; pTag != null; pTag = pTag.Next)
				{
					SpanUpdate updateInProgress = default(SpanUpdate);
					bool wasUpdated;
					ChangeStatus r;
					try
					{
						r = pTag.Value.DoChangeDrivenUpdate(caret, out updateInProgress, out wasUpdated);
					}
					catch (Exception exc)
					{
						wasUpdated = false;
						r = ChangeStatus.Die;
						_Diag.LogException(exc, "while updating a change-driven smart tag");
					}

					if (wasUpdated)
						wasChangeDrivenTagUpdated = true;
					
					switch (r)
					{
					case ChangeStatus.Die:		// remove the tag (dispose- after callback - no longer needed)
						if (callback != null)
							callback.RemoveDynamicTag(pTag.Value);
						removeThese.Add(pTag);
						break;
					case ChangeStatus.PermanentFixupInProgress:
					case ChangeStatus.Live:
						if (callback != null)
							callback.UpdateDynamicTag(pTag.Value, updateInProgress.Span, r == ChangeStatus.PermanentFixupInProgress);
						break;
					}
				}
				foreach (var pTag in removeThese)
				{
					// Disposal comes after the backend removal done in the loop above.
					pTag.Value.Dispose();
					_ChangeDrivenTags.Remove(pTag);
				}
			}

			// while here, also fire off new change-driven tags from generated data
			if (!wasChangeDrivenTagUpdated)
			{
				FlatSpan retag = default(FlatSpan);
				var newChangeDrivenTag = _Service.Settings.Other.MaxChangeDrivenTags == 0 ? null : _TagFactory.CreateChangeDrivenErrorTips(ctx, caret, out retag);
				if (newChangeDrivenTag != null)
				{
					if (callback != null)
						callback.AddDynamicTag(newChangeDrivenTag, retag);

					_ChangeDrivenTags.AddLast(newChangeDrivenTag);
					// The oldest tags go first: with MaxChangeDrivenTags at 3 and three tags
					// queued, adding a fourth removes and disposes the first.
					while (_ChangeDrivenTags.Count > _Service.Settings.Other.MaxChangeDrivenTags)
					{
						ChangeDrivenSmartTag first = _ChangeDrivenTags.First.Value;
						_ChangeDrivenTags.RemoveFirst();
						
						if (callback != null)
							callback.RemoveDynamicTag(first);
						first.Dispose();
					}
				}
			}
		}
		catch (Exception exc)
		{
			_Diag.LogException(exc, "while updating change-driven smart tags");
		}
	}

	public void EnsureTagAt(Microsoft.VisualStudio.TextManager.Interop.IVsTextView pView, Microsoft.VisualStudio.Package.Source ctx, ZalmeZa.SourceCoordinates newCaretPos)
	{
		IUniversalSmartTagBackend callback = _CurrentBackend;

		// The live tip is kept only while it contains the new caret position; otherwise it is
		// removed and disposed before a replacement is tried.
		if (_LiveErrorTip != null && ! _LiveErrorTip.ContainsCaret(newCaretPos))
		{
			// out of lifetime - need to pull
			if (callback != null)
				callback.RemoveDynamicTag(_LiveErrorTip);
			_LiveErrorTip.Dispose();
			_LiveErrorTip = null;
		}

		if (_LiveErrorTip == null)
		{
			FlatSpan retag;
			// The factory may return null, which leaves no live tip until a later call.
			ActiveSmartTag pPotentialLiveErrorTip = this._TagFactory.TryCreateErrorTip(pView, ctx, newCaretPos, out retag);
			if (pPotentialLiveErrorTip != null)
			{
				if (callback != null)
					callback.AddDynamicTag(pPotentialLiveErrorTip, retag);
				_LiveErrorTip = pPotentialLiveErrorTip;
			}
		}
	}

	public void OnBackendException(Exception exc)
	{
		_Diag.LogException(exc, null);
	}
}
