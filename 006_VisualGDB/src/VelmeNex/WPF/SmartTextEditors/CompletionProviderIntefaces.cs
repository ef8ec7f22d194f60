/*
 * Declares the contract for text-box completion. A provider's TryStartCompletionSession receives
 * the context, the whole text, the cursor position by ref and the typed character, and returns a
 * session. The session is re-filtered through UpdateItems, whose SuggestionFilteringResult gives
 * an action (none, commit, cancel or commit and maybe reopen) and the index to select. Commit then
 * rewrites the text and the cursor through ref parameters using the chosen suggestion and commit
 * character.
 */
using VelmeNex.WPF.FilesAndLists;
using System;
using System.Runtime.CompilerServices;

namespace VelmeNex.WPF.SmartTextEditors
{
	public enum CompletionSessionAction
	{
		None,
		Commit,
		Cancel,
		CommitAndMaybeReopen,
	}

	public struct SuggestionFilteringResult
	{
		public CompletionSessionAction Action;
		public int Index;
		public bool IsSolidMatch;
	}

	public interface ICompletionProviderContext
	{
		IFSAccessor LookupFSAccessor();
		IPathTransformer LookupPathTransformer();
	}

	public interface IBasicCompletionProvider
	{
		IBasicCompletionSession TryStartCompletionSession(ICompletionProviderContext context, string text, ref int cursorPosition, char typedChar);
	}

	public interface IBasicCompletionSession
	{
		string EmptyText { get; }
		BasicCompletionSuggestion[] FilteredSuggestions { get; }
		void Cancel();
		SuggestionFilteringResult UpdateItems(string entireTextBoxText, int cursorPosition, TextChangeCollection textChanges);
		void Commit(ref string entireTextBoxText, ref int cursorPosition, BasicCompletionSuggestion selectedResult, char commitChar);
	}

	public interface IBasicCompletionSessionWithBackgroundUpdates : IBasicCompletionSession
	{
		/// <summary>
		/// This variant also raises SelectionUpdated, so the selection can change between
		/// UpdateItems calls.
		/// </summary>
		event EventHandler<CompletionSelectionUpdatedEventArgs> SelectionUpdated;
	}

	public interface IAutoStretchingToolBarControl
	{
		double DefaultWidth { get; }
		double Width { get; set; }
	}
}
