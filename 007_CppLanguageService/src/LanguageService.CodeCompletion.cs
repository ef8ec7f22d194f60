/*
 * Serves a completion list whose indexes run first over a short array of smart-suggestion strings
 * and then over the entries of a symbol table, so every per-item method subtracts the suggestion
 * count before it reads the table. The constructor chooses at most one suggestion from the
 * suggestion kind and the symbol context. Items fall into categories whose labels and icon kinds
 * are read once by reflection from attributes on a private enum and cached in a static array.
 * Tooltips, icons, sort buckets, filtering and inheritance marks all come from each entry's flags
 * and kind. Committing inserts the chosen text and may then paste a snippet or type a bracket.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;
using ZalmeZa;

/// <summary>Completion list built from a symbol table, with optional smart suggestions shown before the symbols.</summary>
internal class SymbolCompletionItem : CompletionSourceBase
{
	private SymbolTable symbols;
	public readonly bool isMemberContext;
	private readonly SuggestionKind suggestionKind;
	/// <summary>
	/// Suggestions shown ahead of the symbols: item index i below prefixes.Length is a suggestion,
	/// otherwise it is symbol entry i - prefixes.Length. It starts empty, so the count is 0 when
	/// the kind yields no suggestion.
	/// </summary>
	private string[] prefixes;
	public readonly DateTime timestamp;
	private Dictionary<string, VsExpansion> expansions;
	private Microsoft.VisualStudio.Package.Source buffer;
	/// <summary>
	/// Forwarded to InsertText at commit time, both as is and as part of its fourth argument.
	/// </summary>
	private readonly bool replaceExisting;

	/// <summary>
	/// Returns null for values outside the cached array, which includes Other (11) because the
	/// array only holds slots 0 to 10.
	/// </summary>
	private static CategoryAttribute GetCategoryAttribute(ItemCategory category)
	{
		int idx = (int) category;
		if (idx < 0 || idx >= categoryAttributes.Length)
			return null;
		return categoryAttributes[idx];
	}

	/// <summary>Saving category attributes in an array is faster than looking them up via reflection all the time</summary>
	private static CategoryAttribute[] BuildCategoryAttributes()
	{
		// Eleven slots cover values 0 to 10; Other is 11 and would be skipped by the bound check
		// in any case.
		CategoryAttribute[] rslt = new CategoryAttribute[11];
		foreach (FieldInfo fld in typeof(ItemCategory).GetFields(BindingFlags.Static | BindingFlags.Public))
		{
			var val = (ItemCategory) fld.GetValue(null);
			object[] attrs = fld.GetCustomAttributes(typeof(CategoryAttribute), false);
			// Members without the attribute, such as Other, leave their slot null.
			if (attrs != null && attrs.Length >= 1 && attrs[0] is CategoryAttribute)
			{
				int idx = (int) val;
				if (idx < rslt.Length) rslt[idx] = attrs[0] as CategoryAttribute;
			}
		}

		return rslt;
	}

	/// <summary>
	/// The category number doubles as the item's bit in the type mask, so smart suggestions use bit
	/// 0 and fields use bit 1.
	/// </summary>
	protected override int GetItemBitIndex(int a)
	{
		return (int) GetCategory(a);
	}

	/// <summary>
	/// Expects the outer index, suggestions included; symbol kinds not listed fall into Variables.
	/// </summary>
	private ItemCategory GetCategory(int a)
	{
		if (a < prefixes.Length) return ItemCategory.SmartSuggestions;
		switch (symbols.Entries[a - prefixes.Length].RawKind)
		{
			case RawSymbolKind.Field: return ItemCategory.Fields;
			case RawSymbolKind.Struct: return ItemCategory.Classes;
			case RawSymbolKind.Function:
			case RawSymbolKind.Method:
				return ItemCategory.Methods;
			case RawSymbolKind.Macro: return ItemCategory.PreprocessorMacros;
			case RawSymbolKind.BuiltIn: return ItemCategory.BuiltIns;
			case RawSymbolKind.LocalVariable: return ItemCategory.Variables;
			case RawSymbolKind.Typedef: return ItemCategory.Typedefs;
			case RawSymbolKind.Enum: return ItemCategory.Enums;
			case RawSymbolKind.EnumMember: return ItemCategory.EnumValues;
			case RawSymbolKind.FunctionTemplate:
			case RawSymbolKind.ClassTemplate:
				return ItemCategory.Templates;
			default: return ItemCategory.Variables;
		}
	}

	internal SourceFileSession EditorContext
	{
		get { return Context; }
	}

	public SymbolCompletionItem(SourceFileSession session, SymbolTable symbols, int line, int column, SuggestionKind kind, DateTime timestamp,
		Dictionary<string, VsExpansion> expansions, Microsoft.VisualStudio.Package.Source buffer, bool replaceExisting)
		: base(session, line, column)
	{
		this.symbols = symbols;
		suggestionKind = kind;
		prefixes = new string[0];
		this.expansions = expansions;
		this.buffer = buffer;
		this.replaceExisting = replaceExisting;
		this.timestamp = timestamp;
		// Buffer mode is turned on only when the table has a snapshot and the host's major version
		// is below 10.
		if (this.symbols.Snapshot != null && session.Host.versionMajor < 10)
			EnableBufferMode();

		var context = symbols.Context;
		isMemberContext = context.IsMemberAccess();
		// For example FunctionCall with target "foo" gives {"foo("}, Constructor with target "Bar"
		// gives {"new Bar("} and Plain gives none. The trailing "(" is hidden by GetItemText and
		// becomes auto-inserted punctuation in TryGetCommitText.
		switch (kind)
		{
			case SuggestionKind.FunctionCall:
				if (!string.IsNullOrEmpty(context.TargetName))
					prefixes = new string[] { context.TargetName + "(" };
				break;
			case SuggestionKind.Constructor:
				if (!string.IsNullOrEmpty(context.TargetName))
					prefixes = new string[] { "new " + context.TargetName + "(" };
				else if (!string.IsNullOrEmpty(context.FallbackName))
					prefixes = new string[] { context.FallbackName + "(" };
				break;
			case SuggestionKind.Defined:
				prefixes = new string[] { "defined" };
				break;
		}
	}

	public override int ItemCount
	{
		get { return symbols.Count() + prefixes.Length; }
	}

	/// <summary>
	/// Returns null, meaning no tooltip, when declaration tips are off or the item is a suggestion.
	/// Names with a snippet get the snippet tooltip; otherwise the host builds a description, and
	/// the details it reports feed a "Declared:" location whose click handler navigates there
	/// through DescriptionRequest.
	/// </summary>
	public override string ResolveItemText(int idx, bool detailed, out string locationPrefix, out string location, out EventHandler locationClicked)
	{
		locationPrefix = null;
		location = null;
		locationClicked = null;

		if (!Context.Host.Settings.CodeCompletion.EnableDeclarationTips)
			return null;
		if (idx < prefixes.Length)
			return null;

		idx -= prefixes.Length;
		string name = symbols.GetText(idx);
		VsExpansion snippet;
		if (expansions != null && expansions.TryGetValue(name, out snippet))
			return Context.Host.FormatSnippetTooltip(snippet);

		using (Context.CompletionLog.BeginScope("Building declaration description for {0}", new object[] { name }))
		{
			DescriptionRequest request = new DescriptionRequest();
			request.Owner = this;
			// Details are written straight into the request, so the click handler built below
			// reads the same location later.
			string description = Context.GetSuggestionDescription(Anchor, Limit, suggestionKind == SuggestionKind.Constructor, symbols, idx, detailed, out request.Details);
			// Character and line counts are only computed when the log is enabled.
			if (!Context.CompletionLog.IsDisabled)
			{
				if (string.IsNullOrEmpty(description))
					Context.CompletionLog.Write("Description for {0}: empty", new object[] { name });
				else
					Context.CompletionLog.Write("Description for {0}: {1} characters, {2} lines", new object[] { name, description.Length, description.Split('\n').Length });
			}

			if (Context.Host.Settings.CodeCompletion.ParseStructuredCommentsInTooltips)
				description = DocumentationHelper.ExtractStructuredComment(request.Details) ?? description;

			locationPrefix = "Declared: ";
			location = DocumentationHelper.FormatLocation(request.Details);
			locationClicked = new EventHandler(request.OnHelpRequested);
			return description;
		}
	}

	/// <summary>
	/// Returns an image index: a bulb for suggestions, a snippet image for snippets, else glyph * 6
	/// + access level, so each glyph owns a block of six indexes offset by access.
	/// </summary>
	public override int GetItemWeight(int a)
	{
		if (a < prefixes.Length)
			return Context.Host.GetImageIndex(CppLanguageEngine.ImageIndex.Bulb);

		a -= prefixes.Length;
		if ((symbols.Entries[a].Flags & MemberFlags.Snippet) == MemberFlags.Snippet)
			return Context.Host.GetImageIndex(CppLanguageEngine.ImageIndex.Snippet);

		AccessLevel access;
		switch (symbols.Entries[a].Storage)
		{
			case StorageClass.Private:
				access = AccessLevel.Private;
				break;
			case StorageClass.Protected:
				access = AccessLevel.Protected;
				break;
			default:
				access = AccessLevel.Public;
				break;
		}

		GlyphKind glyph = GlyphKind.Variable;
		// Adds the suggestion count back because GetCategory takes the outer index.
		CategoryAttribute info = GetCategoryAttribute(GetCategory(a + prefixes.Length));
		if (info != null)
			glyph = info.IconKind;
		return (int) glyph * 6 + (int) access;
	}

	/// <summary>
	/// Gives the first index of a category's glyph block (access offset 0) and its label, or -1 and
	/// null for Other or an unknown number.
	/// </summary>
	public static void GetIconInfo(int type, out int img, out string name)
	{
		var typeInfo = GetCategoryAttribute((ItemCategory) type);
		if (typeInfo == null)
		{
			img = -1;
			name = null;
			return;
		}
		img = (int) typeInfo.IconKind * 6;
		name = typeInfo.Label;
	}

	public override string GetItemText(int idx)
	{
		// Index -1 yields an empty string.
		if (idx == -1) return "";
		if (idx < prefixes.Length) return prefixes[idx].TrimEnd('(');
		idx -= prefixes.Length;
		return symbols.GetText(idx);
	}

	/// <summary>
	/// Counts leading underscores, stopping at the first other character or at UnderscoreCount;
	/// "__init" with UnderscoreCount 5 gives 2.
	/// </summary>
	protected override int GetItemLeadingUnderscores(int a)
	{
		if (a < prefixes.Length) return base.GetItemLeadingUnderscores(a);
		SymbolEntry decl = symbols.Entries[a - prefixes.Length];
		int nPrefixUnderscores = 0;
		for (; nPrefixUnderscores < decl.UnderscoreCount; nPrefixUnderscores++)
			if (symbols.Text[decl.TextOffset + nPrefixUnderscores] != '_')
				break;
		return nPrefixUnderscores;
	}

	public override string GetItemSortText(int idx)
	{
		return GetItemText(idx);
	}

	public override int GetItemSortLength(int a)
	{
		if (a < prefixes.Length) return base.GetItemSortLength(a);
		return symbols.Entries[a - prefixes.Length].UnderscoreCount;
	}

	/// <summary>
	/// Locals are never inherited; in a member context anything that is not an own member counts as
	/// inherited, elsewhere the Inherited flag decides.
	/// </summary>
	public override bool IsItemInherited(int a)
	{
		if (a < prefixes.Length) return false;
		a -= prefixes.Length;
		if ((symbols.Entries[a].Flags & MemberFlags.Local) != 0)
			return false;
		if (isMemberContext)
			return (symbols.Entries[a].Flags & MemberFlags.OwnMember) == 0;
		return (symbols.Entries[a].Flags & MemberFlags.Inherited) != 0;
	}

	/// <summary>
	/// Suggestions are never excluded; symbols are excluded when inaccessible or flagged as
	/// filtered.
	/// </summary>
	public override bool IsItemExcluded(int a)
	{
		if (a < prefixes.Length) return false;
		a -= prefixes.Length;
		return symbols.Entries[a].MemberKind == MemberKind.Inaccessible ||
			(symbols.Entries[a].Flags & MemberFlags.Filtered) != 0;
	}

	/// <summary>
	/// Sets one bit per category present: one field, one method and a suggestion give bits 1, 3 and
	/// 0, which is 11.
	/// </summary>
	public int ComputeTypeMask()
	{
		int rslt = 0;
		for (int i = 0; i < symbols.Entries.Length; i++)
			rslt |= 1 << GetItemBitIndex(i + prefixes.Length);
		// The loop covers only symbol entries, so bit 0 for suggestions is added here.
		if (prefixes.Length != 0) rslt |= 1;
		return rslt;
	}

	protected override bool IsFilterable
	{
		// Underscore filtering applies only in a member context with the setting enabled.
		get { return isMemberContext && Context.Host.Settings.CodeCompletion.EnableUnderscoreFiltering; }
	}

	public override bool CanCommit
	{
		get { return Context.Host.Settings.CodeCompletion.EnableSmartSuggestionUI; }
	}

	public override int InitialSelection
	{
		get { return 11; }
	}

	private bool IsReservedWord(string s)
	{
		return Context.Host.IsReservedWord(s);
	}

	/// <summary>
	/// Picks the text to insert: a suggestion, the typed text itself when it is a reserved word
	/// (not on Tab or Enter) or when ':' is typed over a blank range, or else the chosen symbol. It
	/// then optionally pastes a snippet or types a bracket, returning false only when no symbol can
	/// be chosen.
	/// </summary>
	public override bool TryGetCommitText(IVsTextView view, string editedLineFromStart, int completionIndex, int declLengthToRemove, char ch, out string insText)
	{
		char autoInsertedPunctuation = '\0';
		// Tab forces a removal length of 1, so the symbol branch below does not reject it.
		if (ch == '\t') declLengthToRemove = 1;

		string newContents;

		if (completionIndex >= 0 && completionIndex < prefixes.Length)
		{
			newContents = prefixes[completionIndex];
			// The "(" is removed here and typed separately later, so bracket matching and the
			// pending key run for it.
			if (newContents.EndsWith("("))
			{
				newContents = newContents.Substring(0, newContents.Length - 1);
				autoInsertedPunctuation = '(';
			}
			else
				autoInsertedPunctuation = '\0';
		}
		else if (ch != '\t' && ch != '\r' && IsReservedWord(editedLineFromStart))
		{
			newContents = editedLineFromStart;
		}
		else if (ch == ':' && IsVerbatimUsed(view) == true)
		{
			newContents = editedLineFromStart;
		}
		else
		{
			completionIndex -= prefixes.Length;
			// Returns false with null text for a negative index, an index greater than the entry
			// count, or a zero removal length.
			if (completionIndex < 0 || completionIndex > symbols.Entries.Length || declLengthToRemove == 0)
			{
				insText = null;
				return false;
			}
			SymbolEntry bo = symbols.Entries[completionIndex];
			newContents = symbols.GetText(completionIndex);

			// Functions and methods get '(' when that setting is on. Since function templates take
			// this branch, only class templates reach the '<' case below, and not when '<' was the
			// typed key.
			if (bo.RawKind == RawSymbolKind.Function ||
				bo.RawKind == RawSymbolKind.FunctionTemplate ||
				bo.RawKind == RawSymbolKind.Method)
			{
				if (Context.Host.Settings.CodeCompletion.InsertBracketsAfterFunctionCalls)
					autoInsertedPunctuation = '(';
			}
			else if (ServiceProvider.Settings.CodeCompletion.AutoInsertTemplateBrackets)
			{
				if (bo.RawKind == RawSymbolKind.FunctionTemplate || bo.RawKind == RawSymbolKind.ClassTemplate)
				{
					if (ch != '<')
						autoInsertedPunctuation = '<';
				}
			}
		}

		// The fourth argument is true only when replaceExisting is set, the key was not a space
		// and no bracket will follow.
		SourceCoordinates end = InsertText(view, newContents, replaceExisting,
		                                   replaceExisting && ch != ' ' && autoInsertedPunctuation == 0);
		insText = newContents;
		// The snippet span covers just the inserted word, ending at the returned end position.
		// Returning here skips bracket insertion.
		if ((ch == '\t' || ch == '\r') && expansions != null)		// Enter also pastes snippets, in addition to Tab
		{
			VsExpansion snippet;
			if (expansions.TryGetValue(newContents, out snippet))
			{
				buffer.InsertSnippet(snippet, new TextSpan() { iStartLine = end.Line, iEndLine = end.Line, iStartIndex = end.CharOffset - newContents.Length, iEndIndex = end.CharOffset });
				if (!Context.Host.Settings.CodeCompletion.RequireExtraTabForSnippets)
					TypeCharacter(view, '\t');
				return true;
			}
		}
		// Failures while adding the bracket are logged and the commit still reports success.
		try
		{
			if (autoInsertedPunctuation != '\0')
			{
				IVsTextLines buf;
				ErrorHandler.ThrowOnFailure(view.GetBuffer(out buf));
				int maxChIdx;
				buf.GetLengthOfLine(end.Line, out maxChIdx);
				string lineSuffix;
				ErrorHandler.ThrowOnFailure(buf.GetLineText(end.Line, end.CharOffset, end.Line, maxChIdx, out lineSuffix));
				// When the line already holds the bracket right after the word, or after one
				// space, the caret jumps past it instead of typing another; committing "foo"
				// before "(x)" moves the caret one column past the word.
				if (lineSuffix.Length >= 1 && lineSuffix[0] == autoInsertedPunctuation)
				{
					view.SetCaretPos(end.Line, end.CharOffset+1);
				}
				else if (lineSuffix.Length >= 2 && lineSuffix[0] == ' ' && lineSuffix[1] == autoInsertedPunctuation)
				{
					view.SetCaretPos(end.Line, end.CharOffset + 2);
				}
				else
				{
					// Otherwise an optional space and the bracket are typed with bracket matching
					// on; for '<' a '>' is also typed and the caret is put back between the two.
					if (Context.Host.Settings.CodeCompletion.InsertSpacesAfterFunctionCalls)
						TypeCharacter(view, ' ');
					try
					{
						Context.BracketMatchingEnabled = true;
						TypeCharacter(view, autoInsertedPunctuation);
						Context.SetPendingKey(autoInsertedPunctuation);
						int line, col;
						if (autoInsertedPunctuation == '<' && ErrorHandler.Succeeded(view.GetCaretPos(out line, out col)))
						{
							TypeCharacter(view, '>');
							view.SetCaretPos(line, col);
						}
					}
					finally
					{
						// Resets bracket matching even when typing throws.
						Context.BracketMatchingEnabled = false;
					}
				}
			}
		}
		catch (Exception ex)
		{
			Context.CompletionLog.ExceptionFromCatch(ex, "while trying to suggest a function/method call");
		}
		return true;
	}

	/// <summary>
	/// Reads line Anchor from column 0 to Limit and returns true when that text is blank. It
	/// returns null on failure or non-blank text, never false, so the caller's == true test treats
	/// both as no.
	/// </summary>
	private bool? IsVerbatimUsed(IVsTextView view)
	{
		try
		{
			string l;
			if (ErrorHandler.Succeeded(view.GetTextStream(Anchor, 0, Anchor, Limit, out l))
				&& l.Trim() == ""
			)
				return true;
		} catch { }
		return null;
	}

	/// <summary>
	/// Suggestions have no image; symbols get green for a full type match and yellow for a partial
	/// one, only when the setting is on.
	/// </summary>
	public override Image GetItemImage(int idx)
	{
		if (idx < prefixes.Length) return null;
		if (Context.Host.Settings.CodeCompletion.ShowTypeMatchingIcons)
		{
			MemberFlags flags = symbols.Entries[idx - prefixes.Length].Flags;
			if ((flags & MemberFlags.FullTypeMatch) != 0)
				return CppLanguageService.Properties.Resources.green6;
			if ((flags & MemberFlags.PartialTypeMatch) != 0)
				return CppLanguageService.Properties.Resources.yellow6;
		}
		return null;
	}

	protected override int BucketMax { get { return 2; } }

	/// <summary>
	/// Bucket 0 holds suggestions, full type matches and locals, 1 holds partial matches and 2 the
	/// rest, matching BucketMax.
	/// </summary>
	protected override int GetItemSortBucket(int a)
	{
		if (a < prefixes.Length) return 0;
		MemberFlags flags = symbols.Entries[a - prefixes.Length].Flags;
		if ((flags & (MemberFlags.FullTypeMatch | MemberFlags.Local)) != 0) return 0;
		if ((flags & MemberFlags.PartialTypeMatch) != 0) return 1;
		return 2;
	}

	/// <summary>
	/// Stored in shared preferences, so a change made through one list carries over to later lists.
	/// </summary>
	public override int TypeMask
	{
		get { return Context.Host.Settings.CodeCompletion.Preferences.DefaultTypeMask; }
		set { Context.Host.Settings.CodeCompletion.Preferences.DefaultTypeMask = value; }
	}

	/// <summary>
	/// Unlisted kinds map to (GlyphKind)(-1).
	/// </summary>
	internal static GlyphKind MapTypeKind(SymbolKind atype)
	{
		switch (atype)
		{
			case SymbolKind.EnumValue: return GlyphKind.EnumMember;
			case SymbolKind.Field:
			case SymbolKind.BitField: return GlyphKind.Field;
			case SymbolKind.Struct:
			case SymbolKind.Union: return GlyphKind.Structure;
			case SymbolKind.Function:
			case SymbolKind.Method:
			case SymbolKind.StaticMethod:
			case SymbolKind.Constructor:
			case SymbolKind.Destructor:
			case SymbolKind.Operator:
			case SymbolKind.VirtualMethod:
			case SymbolKind.FunctionTemplate:
			case SymbolKind.FunctionDeclaration:
			case SymbolKind.MethodTemplate: return GlyphKind.Method;
			case SymbolKind.LocalVariable:
			case SymbolKind.Parameter:
			case SymbolKind.GlobalVariable:
			case SymbolKind.StaticMember:
			case SymbolKind.MemberVariable:
			case SymbolKind.StaticVariable:
			case SymbolKind.ExternVariable:
			case SymbolKind.ThreadLocalVariable: return GlyphKind.Variable;
			case SymbolKind.Macro: return GlyphKind.Macro;
			case SymbolKind.Namespace: return GlyphKind.Namespace;
			case SymbolKind.Class:
			case SymbolKind.Enum: return GlyphKind.Class;
			default: return (GlyphKind)(-1);
		}
	}

	/// <summary>
	/// Returns true when the identifier starts with a digit, or when it is empty and a digit was
	/// typed; otherwise the base class decides.
	/// </summary>
	public override bool? ShouldCommitOnChar(string identifier, int declIndex, char typedChar)
	{
		if (!string.IsNullOrEmpty(identifier) && (identifier[0] >= '0' && identifier[0] <= '9'))
			return true;
		if (string.IsNullOrEmpty(identifier) && (typedChar >= '0' && typedChar <= '9'))
			return true;
		return base.ShouldCommitOnChar(identifier, declIndex, typedChar);
	}

	/// <summary>
	/// For Objective-C, a '.' just before the caret is replaced with "-&gt;", and Limit grows by
	/// one because the replacement is one character longer. Any exception leaves the text as it
	/// was.
	/// </summary>
	public override void OnViewAttached(IVsTextView intoView)
	{
		if (symbols.Context.Language == LanguageKind.ObjectiveC)
		{
			try
			{
				int line, col;
				if (ErrorHandler.Failed(intoView.GetCaretPos(out line, out col)) || col < 1)
					return;
				string s;
				if (ErrorHandler.Failed(intoView.GetTextStream(line, col - 1, line, col, out s)) || s != ".")
					return;
				intoView.ReplaceTextOnLine(line, col - 1, 1, "->", 2);
				Limit++;
			}
			catch { }
		}
	}

	private static readonly CategoryAttribute[] categoryAttributes = BuildCategoryAttributes();

	private class CategoryAttribute : Attribute
	{
		public readonly string Label;
		public readonly GlyphKind IconKind;

		public CategoryAttribute(string label, GlyphKind iconKind)
		{
			Label = label;
			IconKind = iconKind;
		}
	}

	/// <summary>
	/// Carries the details filled in by the description call, plus the owner, so the "Declared:"
	/// link can navigate later.
	/// </summary>
	private sealed class DescriptionRequest
	{
		public ExpansionInfo Details;
		public SymbolCompletionItem Owner;

		internal void OnHelpRequested(object sender, EventArgs e)
		{
			Owner.Context.Host.NavigateToLocation(Details.File, Details.Line, Details.Column);
		}
	}

	/// <summary>
	/// Values are both array slots in the attribute cache and bit positions in the type mask; Other
	/// has no attribute and no slot.
	/// </summary>
	private enum ItemCategory
	{
		[Category("smart suggestions", GlyphKind.Keyword)] SmartSuggestions = 0,
		[Category("fields", GlyphKind.Field)] Fields = 1,
		[Category("classes", GlyphKind.Class)] Classes = 2,
		[Category("methods", GlyphKind.Method)] Methods = 3,
		[Category("preprocessor macros", GlyphKind.Macro)] PreprocessorMacros = 4,
		[Category("built-ins", GlyphKind.Keyword)] BuiltIns = 5,
		[Category("variables", GlyphKind.Variable)] Variables = 6,
		[Category("typedefs", GlyphKind.Typedef)] Typedefs = 7,
		[Category("enums", GlyphKind.Enum)] Enums = 8,
		[Category("enum values", GlyphKind.EnumMember)] EnumValues = 9,
		[Category("templates", GlyphKind.Structure)] Templates = 10,
		Other = 11,
	}

	public enum SuggestionKind
	{
		Plain = 0,
		Constructor = 1,
		FunctionCall = 2,
		Defined = 3,
	}
}
