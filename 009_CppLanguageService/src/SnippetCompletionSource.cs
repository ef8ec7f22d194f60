/*
 * Specializes the object completion list for snippets. An entry that is a `SnippetExpansion` whose
 * expansion has a non-null path gets the language service's snippet image and a description built
 * from that expansion. Every other entry falls back to the base list's image kind and empty
 * details.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.TextManager.Interop;

internal partial class SnippetCompletionSource : SnippetProviderBase, ICompletionSource
{
	private partial class FormattingSettingsHolder : ExpansionBase
	{
		private class SnippetListItems : ObjectExpansionList
		{
			public SnippetListItems(TextContext parent, int line, int ch, List<object> suggestions, ImageKind il)
				: base(parent, line, ch, suggestions, il)
			{
			}

			public override int GetImageIndex(int index)
			{
				// The bounds and type checks let non-snippet objects and path-less snippets use
				// the list-wide image instead.
				if (index < items.Count && items[index] is SnippetExpansion && (items[index] as SnippetExpansion).Expansion.path != null)
					return this.Context.LanguageService.MapCustomImageIndex(CppLanguageService.CppLanguageServiceObject.CustomImageIndex.Snippet);
				return base.GetImageIndex(index);
			}

			public override string GetDetails(int index, bool bUseShortFormat, out string defaultValue, out string typeName, out EventHandler onChange)
			{
				if (index < items.Count && items[index] is SnippetExpansion)
				{
					VsExpansion expansion = (items[index] as SnippetExpansion).Expansion;
					if (expansion.path != null)
					{
						defaultValue = null;
						typeName = null;
						onChange = null;
						return this.Context.LanguageService.BuildSnippetDescription(expansion);
					}
				}
				// The base version nulls all outputs and returns null.
				return base.GetDetails(index, bUseShortFormat, out defaultValue, out typeName, out onChange);
			}
		}
	}
}
