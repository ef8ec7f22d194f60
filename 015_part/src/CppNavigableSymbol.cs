/*
 * Wraps a symbol span found in a text view so the editor can offer navigation on it, with one
 * fixed relationship. Navigate works from the caret line and column read from the view rather than
 * from SymbolSpan, and asks the authoring scope to go to the definition there.
 */
using System.Collections.Generic;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.TextManager.Interop;

internal class CppNavigableSymbol : INavigableSymbol
{
	public SnapshotSpan SymbolSpan
	{
		get
		{
			return this.symbolSpan;
		}
	}

	public CppNavigableSymbol(CodeMapAuthoringScope scope, IVsTextView textView, SnapshotSpan symbolSpan)
	{
		this.scope = scope;
		this.symbolSpan = symbolSpan;
		this.textView = textView;
		// The list is built once with a single entry, so every symbol offers only the definition
		// relationship.
		this.relationships = new List<INavigableRelationship>
		{
			new DefinitionRelationship()
		};
	}

	public IEnumerable<INavigableRelationship> Relationships
	{
		get
		{
			return this.relationships;
		}
	}

	public void Navigate(INavigableRelationship relationship)
	{
		int line;
		int column;
		this.textView.GetCaretPos(out line, out column);
		TextSpan span;
		this.scope.Goto(VSConstants.VSStd97CmdID.GotoDefn, this.textView, line, column, out span);
	}

	private readonly CodeMapAuthoringScope scope;
	private readonly IVsTextView textView;
	private readonly SnapshotSpan symbolSpan;
	private readonly IEnumerable<INavigableRelationship> relationships;

	private class DefinitionRelationship : INavigableRelationship
	{
		public string Name
		{
			get
			{
				return "com.dravidor.definition";
			}
		}

		public string DisplayName
		{
			get
			{
				return "Definition";
			}
		}
	}
}
