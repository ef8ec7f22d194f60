public abstract partial class Statement
{
	public partial class ControlStatement
	{
		/// <summary>
		/// The header of a control statement the source parser recognised before its opening
		/// brace (an "if (...)", "else", "extern ..." block): where it starts, how the outline
		/// shows it collapsed (Summary) and in a node's description (Render).
		/// </summary>
		public abstract class StatementBase
		{
			/// <summary>Where the statement's keyword stands in the source.</summary>
			public readonly SourcePosition2 Position;

			protected StatementBase(SourcePosition2 position)
			{
				Position = position;
			}

			/// <summary>The text shown for the collapsed block.</summary>
			public abstract string Summary { get; }

			/// <summary>The keyword that opens the statement ("if", "else", "extern"...).</summary>
			public abstract string Keyword { get; }

			/// <summary>The statement's text as an outline node describes it.</summary>
			public abstract string Render(OutlineTree.DescribeOptions options);

			public override string ToString() => Summary;
		}

		partial class ConditionalBlock
		{
			/// <summary>The keyword and the condition's arguments, as the parser gave them.</summary>
			readonly string d;
			readonly string[] c;
		}

		partial class ExternBlock
		{
			/// <summary>The linkage name after "extern" ("C", "C++").</summary>
			readonly string a;
		}
	}
}
