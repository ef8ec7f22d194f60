/*
 * Keeps the editor's smart tags in step with text edits and mouse position, and forwards them to a
 * backend that may attach late. Static tags go straight to the backend when one is present;
 * otherwise the latest list is held until OnBackendAttached hands it over. UpdateTags maintains
 * one mouse-resolved tag and a bounded queue of change-driven sessions, and RefreshCurrentTag
 * replaces the mouse tag when it no longer resolves at the pointer. Tags are tracked and disposed
 * here whether or not a backend is attached.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.TextManager.Interop;
using GalleRio;
using ZalmeZa;

class SmartTagManager : IUniversalSmartTagManager, ISmartTagProvider2
{
	IUniversalSmartTagBackend m_Backend;
	readonly ISmartTagSymbolResolver m_SymbolResolver;
	readonly EngineLogger.ILogScope m_Log;
	readonly CppLanguageService.CppLanguageServiceObject m_HostService;
	/// <summary>
	/// Static, so once any backend is attached, the missing-backend warning is suppressed for every
	/// manager.
	/// </summary>
	static bool m_IsWarned = false;

	public SmartTagManager(CppLanguageService.CppLanguageServiceObject hostService, ISmartTagSymbolResolver symbolResolver, 
		EngineLogger.ILogScope log)
	{
		m_SymbolResolver = symbolResolver;
		m_Log = log;
		m_HostService = hostService;
	}

	#region IUniversalSmartTagManager Members

	public void OnBackendAttached(IUniversalSmartTagBackend backend)
	{
		m_Backend = backend;
		SmartTagManager.m_IsWarned = true;
		if (backend != null)
		{
			// Takes the held list and clears it in one step, so the list is handed to the backend
			// only once.
			List<IStaticSmartTag> warnings = System.Threading.Interlocked.Exchange(ref m_DelayedWarnings, null);
			if (warnings != null) backend.SetStaticTags(warnings);
		}
	}

	public void OnBackendDetached()
	{
		m_Backend = null;
	}

	/// <summary>
	/// Passes the static tags to the backend or keeps them until a backend is attached
	/// </summary>
	/// <param name="tags">static tags to show</param>
	internal void ScheduleStaticTagsUpdate(List<IStaticSmartTag> tags)
	{
		// The update runs as a delegate passed to the host's BeginInvoke rather than directly on
		// the calling thread.
		m_HostService.BeginInvoke(
			new System.Threading.ThreadStart(delegate()
			{
				if (m_Backend != null)
				{
					m_Backend.SetStaticTags(tags);
					return;
				}

				// Only the newest list is kept; an earlier list that was never delivered is
				// replaced.
				m_DelayedWarnings = tags;
				if (SmartTagManager.m_IsWarned)
					return;
				// The warning waits until this manager is at least 30 seconds old: a list arriving
				// 10 s after creation is only stored, while one arriving at 45 s with still no
				// backend triggers the warning call.
				if ((DateTime.Now - this.m_CreationTime).TotalSeconds < 30)
					return;
				m_HostService.ShowSmartTagWarningIfNotAlreadyShown();
			}));
	}
	List<IStaticSmartTag> m_DelayedWarnings = null;
	DateTime m_CreationTime = DateTime.Now;

	public IUniversalSmartTagBackend Backend { get { return m_Backend; } }

	public void RemoveDynamicTag(IUniversalSmartTag tag)
	{
		IUniversalSmartTagBackend myBackend = m_Backend;
		if (myBackend != null)
			myBackend.RemoveDynamicTag(tag);
		if (tag is ISmartTagSession)
			m_HighlightTags.Remove(tag as ISmartTagSession);
	}

	#endregion


	ISmartTagResolver m_CurrentTag;
	LinkedList<ISmartTagSession> m_HighlightTags = new LinkedList<ISmartTagSession>();

	public void UpdateTags(ITextBuffer buffer, TextChange lastChange)
	{
		// The backend is read once, so both phases use the same snapshot even if it is detached
		// meanwhile.
		IUniversalSmartTagBackend myBackend = m_Backend;

		if (m_CurrentTag != null)
		{
			SpanResult mappingResult;
			SmartTagAction updatingResult;
			try
			{
				updatingResult = m_CurrentTag.Resolve(buffer, lastChange, out mappingResult);
			}
			catch (Exception e){m_Log.LogException(e, "while updating current smart tag");
				// A failed resolve is treated as Navigate, so the failing tag is removed and
				// disposed.
				updatingResult = SmartTagAction.Navigate;
				mappingResult = default(SpanResult);
			}
			try
			{
				// Navigate drops the tag; Insert and Rename move it to the mapped span, with
				// Rename flagged; any other result leaves the tag unchanged.
				if (updatingResult == SmartTagAction.Navigate)
				{
					if (myBackend != null)
						myBackend.RemoveDynamicTag(m_CurrentTag);
					m_CurrentTag.Dispose();
					m_CurrentTag = null;
				}
				else if (updatingResult == SmartTagAction.Insert || updatingResult == SmartTagAction.Rename)
				{
					if (myBackend != null)
						myBackend.UpdateDynamicTag(m_CurrentTag, mappingResult.Span, updatingResult == SmartTagAction.Rename);
				}
			}
			catch (Exception e) { m_Log.LogException(e, "while committing smart tag update"); }
		}

		try
		{
			bool workMore = false;
			if (m_HighlightTags.Count > 0)
			{
				// Nodes are removed only after the walk, because removing the current node would
				// leave cur.Next null and end the loop early.
				List<LinkedListNode<ISmartTagSession>> toRemove = new List<LinkedListNode<ISmartTagSession>>();
				for (LinkedListNode<ISmartTagSession> cur = m_HighlightTags.First; cur != null; cur = cur.Next)
				{
					SpanResult mappingResult = default(SpanResult);
					bool toWorkMore;
					SmartTagAction r;
					try
					{
						r = cur.Value.TryGetAction(buffer, lastChange, out mappingResult, out toWorkMore);
					}
					catch (Exception e)
					{
						toWorkMore = false;
						r = SmartTagAction.Navigate;
						m_Log.LogException(e, "while updating a change-driven smart tag");
					}
					// If any session still needs work, no new target is resolved in this call.
					if (toWorkMore) workMore = true;
					if (r == SmartTagAction.Navigate)
					{
						if (myBackend != null)
							myBackend.RemoveDynamicTag(cur.Value);
						toRemove.Add(cur);
					}
					else if (r == SmartTagAction.Insert || r == SmartTagAction.Rename)
					{
						if (myBackend != null)
							myBackend.UpdateDynamicTag(cur.Value, mappingResult.Span, r == SmartTagAction.Rename);
					}
				}
				foreach (var r in toRemove)
				{
					r.Value.Dispose();
					m_HighlightTags.Remove(r);
				}
			}

			if (!workMore)
			{
				FlatSpan newSpan = new FlatSpan();

				// A limit of 0 disables change-driven tags, so the resolver is not called at all.
				ISmartTagSession newHyperlink = m_HostService.Settings.Other.MaxChangeDrivenTags == 0 ? null :
					m_SymbolResolver.ResolveTarget(buffer, lastChange, out newSpan);
				if (newHyperlink != null)
				{
					if (myBackend != null)
						myBackend.AddDynamicTag(newHyperlink, newSpan);

					m_HighlightTags.AddLast(newHyperlink);
					// The oldest sessions are evicted first: with a limit of 3, adding a fourth
					// removes the head from the backend and disposes it.
					while (m_HighlightTags.Count > m_HostService.Settings.Other.MaxChangeDrivenTags)
					{
						ISmartTagSession ht = m_HighlightTags.First.Value;
						m_HighlightTags.RemoveFirst();
						if (myBackend != null)
							myBackend.RemoveDynamicTag(ht);
						ht.Dispose();
					}
				}
			}
		}
		catch (Exception e)
		{
			m_Log.LogException(e, "while updating change-driven smart tags");
		}
	}

	public void RefreshCurrentTag(IVsTextView view, ITextBuffer buffer, SourceCoordinates mouse)
	{
		if (m_CurrentTag != null)
		{
			// The current tag is kept while it can still resolve at the pointer; otherwise it is
			// removed and disposed before a new one is looked up.
			if (!m_CurrentTag.CanResolveAt(mouse))
			{
				if (m_Backend != null)
					m_Backend.RemoveDynamicTag(m_CurrentTag);
				m_CurrentTag.Dispose();
				m_CurrentTag = null;
			}
		}

		if (m_CurrentTag == null)
		{
			FlatSpan newSpan;
			// If no symbol resolves at the pointer, no current tag remains.
			ISmartTagResolver newTag = m_SymbolResolver.ResolveSymbol(view, buffer, mouse, out newSpan);
			if (newTag != null)
			{
				if (m_Backend != null)
					m_Backend.AddDynamicTag(newTag, newSpan);
				m_CurrentTag = newTag;
			}
		}
	}

	public void OnBackendException(Exception e)
	{
		m_Log.LogException(e, null);
	}
}
