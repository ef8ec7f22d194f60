using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.VisualStudio.TextManager.Interop;

/// <summary>
/// A member or word-completion list as the language service hands it to the editor: its entries
/// (text, glyph, display text, description), how a typed prefix picks an entry, which characters
/// commit, and optionally a popup of its own that replaces the editor's list.
/// </summary>
public abstract class DeclarationSet : IDisposable
{
	CommonPrefix m_Context = new CommonPrefix();

	public abstract int GetCount();

	/// <summary>The text an entry inserts.</summary>
	public abstract string GetText(int index);

	public abstract int GetImageIndex(int index);

	public abstract string GetDisplayText(int index);

	public abstract string GetDescription(int index);

	/// <summary>
	/// Picks the first entry whose text starts with the typed text (case-insensitively); unique is
	/// set when no other entry starts with it. Returns false when nothing matches, so the editor's
	/// own matching decides.
	/// </summary>
	public virtual bool GetBestMatch(string match, out int index, out bool unique)
	{
		index = -1;
		unique = false;
		if (string.IsNullOrEmpty(match))
			return false;

		int count = GetCount(), found = 0;
		for (int i = 0; i < count; i++)
		{
			string text = GetText(i);
			if (text == null || !text.StartsWith(match, StringComparison.OrdinalIgnoreCase))
				continue;
			if (found == 0 || string.Equals(text, match, StringComparison.Ordinal))
				index = i;
			found++;
		}

		unique = found == 1;
		return found > 0;
	}

	/// <summary>Null when the list has no rule of its own for the character and the editor's rule applies.</summary>
	public virtual bool? IsCommitChar(string textSoFar, int commitLength, char currentChar)
	{
		return null;
	}

	/// <summary>The character the session replaced when it started, and what it put there.</summary>
	public virtual CommonPrefix GetContext()
	{
		return m_Context;
	}

	/// <summary>Remembers the replacement made when the session started, so it can be undone if nothing is committed.</summary>
	public virtual void RestoreContext(string original, string replacement)
	{
		m_Context = new CommonPrefix { Original = original, Replacement = replacement };
	}

	/// <summary>True when the list shows a popup of its own (see Invoke) behind a proxy of the view.</summary>
	public virtual bool UseFilterView()
	{
		return false;
	}

	/// <summary>
	/// Opens the list's own popup at the given point; a list without a popup of its own (UseFilterView
	/// false) is never asked and has none to open.
	/// </summary>
	public virtual CompletionHandle Invoke(IVsTextView view, IVsCompletionSet completionSet, Point location, int lineHeight, ImageList images, bool completeWord)
	{
		return null;
	}

	/// <summary>
	/// Commits the entry at index. Returns true when the list inserted the text itself (selectVal
	/// then holds what it inserted); false lets the editor commit as usual.
	/// </summary>
	public virtual bool OnCommit(IVsTextView view, string textSoFar, int index, int commitLength, char commitCharacter, out string selectVal)
	{
		selectVal = index >= 0 && index < GetCount() ? GetText(index) : null;
		return false;
	}

	public virtual void Dispose()
	{
	}
}
