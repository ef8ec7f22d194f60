/*
 * Shows a completion list of arbitrary objects, using each object's `ToString()` for the display
 * and description text and one image kind for every entry. Space or Tab commits an entry.
 * Subscribers to `Committing` may take over insertion; otherwise the entry's text is inserted and
 * also returned as the command text.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.TextManager.Interop;

partial class ObjectExpansionList : ExpansionListBase
{
	public ObjectExpansionList(TextContext parent, int line, int ch, List<object> suggestions, ImageKind il)
		: base(parent, line, ch)
	{
		items = suggestions;
		imageKind = il;
	}

	public override int Count { get { return items.Count; } }

	public override string GetDisplayText(int index)
	{
		return items[index].ToString();
	}

	public override string GetDescription(int index)
	{
		return items[index].ToString();
	}

	public override int GetImageIndex(int index)
	{
		return (int)imageKind;
	}

	public override bool IsCommittable { get { return true; } }

	public override bool CanCommit(int index)
	{
		return true;
	}

	public override bool IsSelectable(int index)
	{
		return false;
	}

	public override int InitialSelection { get { return 0; } }

	protected override int GetSortOrder(int index)
	{
		return 0;
	}

	public override string GetDetails(int index, bool bUseShortFormat, out string defaultValue, out string typeName, out EventHandler onChange)
	{
		defaultValue = typeName = null;
		onChange = null;
		return null;
	}

	protected override bool ShowsEditor { get { return false; } }

	public override bool? GetCommitKey(string pbstrText, int cch, char ch)
	{
		// Space always commits; for other characters this returns null and makes no decision here.
		if (ch == ' ')
			return true;
		return null;
	}

	public event CommitHandler Committing;

	public override bool TryCommit(IVsTextView tv, string cmd, int idx, int pdwState, char ch, out string cmdOut)
	{
		// Tab forces the state to 1, so a Tab commit proceeds even when the caller passed 0.
		if (ch == '\t')
			pdwState = 1;
		cmdOut = null;
		// An out-of-range index or a zero state rejects the commit and inserts nothing.
		if (idx < 0 || idx >= items.Count || pdwState == 0)
			return false;

		bool fSuppressAppending = false, fSuppressCommitCharAppending = false;
		if (Committing != null)
			Committing(this, tv, cmd, items[idx], ch, ref fSuppressAppending, ref fSuppressCommitCharAppending);

		// A handler that suppresses appending takes over insertion; the combo-commit event is
		// raised only if it also suppresses the commit character, yet the method reports success
		// either way.
		if (fSuppressAppending)
		{
			if (fSuppressCommitCharAppending)
				RaiseComboCommit(tv, ch);
		}
		else
		{
			Tab(tv, items[idx].ToString(), false, false);
			cmdOut = items[idx].ToString();
		}

		return true;
	}

	#region Implementation

	/// <summary>
	/// Protected so that subclasses can inspect the underlying objects, not just their text.
	/// </summary>
	protected readonly List<object> items;
	readonly ImageKind imageKind;

	#endregion

	/// <summary>
	/// Behaves like a Tab commit of the combo.
	/// </summary>
	internal void CommitDefault(IVsTextView tv)
	{
		RaiseComboCommit(tv, '\t');
	}
}
