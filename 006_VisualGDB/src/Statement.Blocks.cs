using System;
using System.Collections.Generic;
using ZalmeZa;

public abstract partial class Statement
{
	/// <summary>A comment that runs over several lines ("/* ... */").</summary>
	public class CommentBlock : Statement
	{
		public CommentBlock(SourcePosition2 start, SourcePosition2 end)
			: base(start, end)
		{
		}

		public override string Title => "comment";

		public override string CollapsedText => "/* ... */";

		public override bool IsDefinitionFold(FoldingOptions options) => options != null && options.CollapseToDefinitionsAffectsComments;
	}

	/// <summary>The lines between "#pragma region name" and "#pragma endregion".</summary>
	public class RegionBlock : Statement
	{
		public readonly string Name;

		public RegionBlock(SourcePosition2 start, string name)
			: base(start)
		{
			Name = name ?? "";
		}

		public override string Title => "#pragma region " + Name;

		public override string CollapsedText => string.IsNullOrEmpty(Name) ? "..." : Name;
	}

	/// <summary>
	/// One branch of a conditional-compilation block (#if/#ifdef/#ifndef, #elif, #else), from the
	/// end of its directive line(s) to the line before the directive that closes it. IsSkipped is
	/// set when the compiler skipped the branch.
	/// </summary>
	public class DirectiveBlock : Statement
	{
		public enum DirectiveKind
		{
			/// <summary>Any directive that does not open or close a branch.</summary>
			None,
			If,
			Ifdef,
			Ifndef,
			Elif,
			Else,
			Endif,
		}

		public readonly DirectiveKind Kind;
		public readonly string Directive;
		public readonly string Arguments;
		/// <summary>The offset of the directive's first line in the file.</summary>
		public readonly int StartOffset;
		public bool IsSkipped;

		public DirectiveBlock(DirectiveKind kind, string directive, SourceText.LineSegment2 firstLine, SourceText.LineSegment2 lastLine, string arguments)
			: base(SourcePosition2.AtLineEnd(lastLine))
		{
			Kind = kind;
			Directive = directive;
			Arguments = arguments ?? "";
			StartOffset = firstLine.Start;
		}

		/// <summary>
		/// The kind of a directive given without its '#' ("ifdef X", "endif"...): its first word
		/// decides.
		/// </summary>
		public static DirectiveKind ParseKind(string directive)
		{
			if (string.IsNullOrEmpty(directive))
				return DirectiveKind.None;
			int end = 0;
			while (end < directive.Length && char.IsLetter(directive[end]))
				end++;
			switch (directive.Substring(0, end))
			{
				case "if":
					return DirectiveKind.If;
				case "ifdef":
					return DirectiveKind.Ifdef;
				case "ifndef":
					return DirectiveKind.Ifndef;
				case "elif":
					return DirectiveKind.Elif;
				case "else":
					return DirectiveKind.Else;
				case "endif":
					return DirectiveKind.Endif;
				default:
					return DirectiveKind.None;
			}
		}

		public override string Title
		{
			get
			{
				string keyword = Directive;
				int space = keyword?.IndexOfAny(new[] { ' ', '\t' }) ?? -1;
				if (space > 0)
					keyword = keyword.Substring(0, space);
				return ("#" + keyword + " " + Arguments).TrimEnd();
			}
		}

		public override string CollapsedText => IsSkipped ? "(inactive) ..." : "...";
	}

	/// <summary>The continuation lines of a #define that runs over several lines.</summary>
	public class DefineBlock : Statement
	{
		public readonly string Name;

		public DefineBlock(SourcePosition2 start, string name)
			: base(start)
		{
			Name = name;
		}

		public override string Title => "#define " + Name;
	}

	/// <summary>A run of adjacent #include or #define lines, folded as one.</summary>
	public class DirectiveGroup : Statement
	{
		public enum GroupType
		{
			IncludeGroup,
			DefineGroup,
		}

		public readonly GroupType Type;
		/// <summary>The number of directives in the run.</summary>
		public readonly int Count;

		public DirectiveGroup(SourcePosition2 start, SourcePosition2 end, GroupType type, int count)
			: base(start, end)
		{
			Type = type;
			Count = count;
		}

		string Keyword => Type == GroupType.IncludeGroup ? "#include" : "#define";

		public override string Title => string.Format("{0} ({1} lines)", Keyword, Count);

		public override string CollapsedText => Keyword + " ...";
	}

	/// <summary>
	/// Comments that a comment grouping rule gathers (from one matching comment to the line before
	/// the next one), folded under the name the rule gives them.
	/// </summary>
	public class CommentGroupBlock : Statement
	{
		public readonly string RuleID;
		public readonly string GroupName;

		public CommentGroupBlock(SourcePosition2 start, SourcePosition2 end, string ruleID, string groupName)
			: base(start, end)
		{
			RuleID = ruleID;
			GroupName = string.IsNullOrEmpty(groupName) ? "..." : groupName;
		}

		public override string Title => GroupName;

		public override string CollapsedText => GroupName;

		public override bool IsDefinitionFold(FoldingOptions options) => options != null && options.CollapseToDefinitionsAffectsComments;
	}

	/// <summary>
	/// A brace scope whose fold the parse data moves (ApplyOverrides): it starts where the segment
	/// says (or right after the token before the brace) and ends after the closing brace.
	/// CopyColor is set when the fold starts after that preceding token and takes its color.
	/// </summary>
	public class OverrideBlock : Statement
	{
		public readonly Segment Segment;
		public readonly bool CopyColor;

		public OverrideBlock(SourcePosition2 start, SourcePosition2 end, Segment segment, bool copyColor)
			: base(start, end)
		{
			Segment = segment;
			CopyColor = copyColor;
		}

		public override string Title => "{ ... }";

		public override string CollapsedText => "{...}";

		public override bool IsDefinitionFold(FoldingOptions options) => true;
	}

	/// <summary>
	/// The statements under one label of a scope (a "case x:", "default:" or access specifier),
	/// up to the next label or the end of the scope.
	/// </summary>
	public class ScopeChild : Statement
	{
		public readonly ControlStatement.ScopeItem Item;

		public ScopeChild(ControlStatement.ScopeItem item, SourcePosition2 end)
			: base(item.Position, end)
		{
			Item = item;
		}

		public override string Title => Item.Title;

		public override string CollapsedText => Item.Title + " ...";
	}

	public partial class ControlStatement
	{
		/// <summary>The statement header before the brace ("if (x)", a function's name and parameters...), or null.</summary>
		public readonly StatementBase Header;

		/// <summary>The end of the token before the opening brace (invalid when there was none).</summary>
		public readonly SourcePosition2 PrecedingTokenEnd;

		/// <summary>The labels (case, default, access specifiers) met directly inside the scope; null for none.</summary>
		public List<ScopeItem> ScopeItems;

		public ControlStatement(SourcePosition2 start, SourcePosition2 precedingTokenEnd, StatementBase header)
			: base(start)
		{
			PrecedingTokenEnd = precedingTokenEnd;
			Header = header;
		}

		public override string Title => Header?.Summary ?? "{ ... }";

		/// <summary>
		/// A scope headed by a name with parameters that is no control keyword (a function
		/// definition) folds with "Collapse to Definitions".
		/// </summary>
		public override bool IsDefinitionFold(FoldingOptions options)
		{
			var conditional = Header as ConditionalBlock;
			if (conditional == null)
				return false;
			switch (conditional.Keyword)
			{
				case "if":
				case "else":
				case "else if":
				case "for":
				case "while":
				case "do":
				case "switch":
				case "try":
				case "catch":
					return false;
				default:
					return true;
			}
		}

		/// <summary>A label inside a scope: where it is, and the end of the line before it.</summary>
		public abstract class ScopeItem
		{
			public readonly SourcePosition2 Position;
			public readonly SourcePosition2 PrecedingLineEnd;

			protected ScopeItem(SourcePosition2 position, SourcePosition2 precedingLineEnd)
			{
				Position = position;
				PrecedingLineEnd = precedingLineEnd;
			}

			public abstract string Title { get; }

			public override string ToString() => Title;
		}

		/// <summary>"public:", "protected:" or "private:".</summary>
		public class AccessItem : ScopeItem
		{
			public readonly string Keyword;

			public AccessItem(SourcePosition2 position, SourcePosition2 precedingLineEnd, string keyword)
				: base(position, precedingLineEnd)
			{
				Keyword = keyword;
			}

			public override string Title => Keyword + ":";
		}

		/// <summary>"case value:" (Label holds the value up to the colon) or "default:" (no label).</summary>
		public class LabelItem : ScopeItem
		{
			public readonly string Keyword;
			public readonly string Label;

			public LabelItem(SourcePosition2 position, SourcePosition2 precedingLineEnd, string keyword, string label)
				: base(position, precedingLineEnd)
			{
				Keyword = keyword;
				Label = label;
			}

			public override string Title => string.IsNullOrEmpty(Label) ? Keyword + ":" : Keyword + " " + Label;
		}
	}
}
