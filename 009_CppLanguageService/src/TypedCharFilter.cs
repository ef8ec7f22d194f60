/*
 * Completion list over arbitrary items, each shown and inserted as its ToString text under one
 * shared image. A space commits the selection. When an item is completed, the TypedCharHandled
 * event gets the first say: a handler can take over the insertion and ask for the typed char to be
 * handled again; otherwise the current word is replaced by the item text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.TextManager.Interop;
using ZalmeZa;

internal class TypedCharFilter : CompletionListBase
{
	protected List<object> Items;
	private LanguageFeature imageFeature;
	/// <summary>
	/// Setting handled stops the default word replacement; insertTwice counts only when handled is
	/// set, and then the typed char goes on to HandleTypedChar.
	/// </summary>
	public delegate void TypedCharHandler(TypedCharFilter sender, IVsTextView view, string text, object item, char ch, ref bool handled, ref bool insertTwice);
	public event TypedCharHandler TypedCharHandled;
	public TypedCharFilter(SourceFileSession session, int start, int end, List<object> items, LanguageFeature feature)
		: base(session, start, end)
  {
		Items = items;
		imageFeature = feature;
  }
	public override int Count { get { return Items.Count; } }
	public override string GetInsertText(int index) { return Items[index].ToString(); }
	public override string GetDescription(int index) { return Items[index].ToString(); }
	/// <summary>
	/// Every item gets the same image, the feature value cast to int.
	/// </summary>
	public override int GetImageIndex(int index) { return (int)imageFeature; }
	public override bool SupportsFilters { get { return true; } }
	public override bool IsInherited(int index) { return true; }
	public override bool IsInaccessible(int index) { return false; }
	public override int FilterFlagCount { get { return 0; } }
	protected override int GetItemBitIndex(int index) { return 0; }
	public override string GetItemInfo(int selection, bool fCompleteWord, out string descr, out string keyPhrase, out EventHandler href) { descr = null; keyPhrase = null; href = null; return null; }
	protected override bool IsFilterable { get { return false; } }
	/// <summary>
	/// Returns true for a space to commit; for any other char it returns null, giving no answer
	/// here.
	/// </summary>
	public override bool? ShouldCommit(string contents, int pos, char chr) //autocomplete on space
  {
	  return chr == ' ' ? (bool?)true : null;
  }
	public override bool TryComplete(IVsTextView view, string strText, int iItem, int index, char cChar, out string strPostText)
	{
	  // Tab forces index to 1, so a tab always takes the completion path even when index is 0.
	  if(cChar == '\t')
			index = 1;

		strPostText = null;
		if (iItem < 0 || iItem >= Items.Count)
			return false;

		// An index of 0 means no completion: it returns false with strPostText still null.
		if (index == 0)
			return false;

		bool handled = false,
			insert_twice = false;
		if (TypedCharHandled != null)
			TypedCharHandled(this, view, strText, Items[iItem], cChar, ref handled, ref insert_twice);

		if (handled)
		{
			if (insert_twice)
				HandleTypedChar(view, cChar);
		}
		else
		{
			// On the default path, the word at the caret is replaced by the item text, which is
			// also returned as strPostText.
			base.ReplaceCurrentWord(view, Items[iItem].ToString(), false, false);
			strPostText = Items[iItem].ToString();
		}
		return true;
	}

	/// <summary>
	/// A tab commit goes through HandleTypedChar like any other typed char.
	/// </summary>
	internal void CommitOnTab(IVsTextView view) { HandleTypedChar(view, '\t'); }
}
