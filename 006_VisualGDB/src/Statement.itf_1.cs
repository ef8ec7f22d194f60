public abstract partial class Statement
{
	public partial class ControlStatement : Statement
	{
		public partial class ConditionalBlock : StatementBase
		{
			public string Signature
			{
				get
				{
					// An else branch has no condition, so its signature is the bare keyword with
					// no parentheses.
					if (d == "else")
					{
						return d;
					}
					// Arguments are joined by single spaces inside parentheses, e.g. keyword "if"
					// with arguments "x", ">", "0" gives "if (x > 0)".
					return d + " (" + string.Join<string>(" ", c) + ")";
				}
			}

			public override string Summary
			{
				get
				{
					// Adds a collapsed body to the signature, e.g. "else { ... }".
					return Signature + " { ... }";
				}
			}

			public override string Keyword
			{
				get
				{
					return d;
				}
			}

			public ConditionalBlock(SourcePosition2 position, string keyword, string[] arguments)
				: base(position)
			{
				d = keyword;
				c = arguments;
			}

			public override string Render(OutlineTree.DescribeOptions options)
			{
				return Signature;
			}
		}

		public partial class ExternBlock : StatementBase
		{
			public override string Summary
			{
				get
				{
					// Doubled braces in the interpolated string give literal braces, e.g. name "C"
					// yields "extern C { ... }".
					return $"extern {a} {{ ... }}";
				}
			}

			public override string Keyword
			{
				get
				{
					return "extern";
				}
			}

			public ExternBlock(SourcePosition2 position, string name)
				: base(position)
			{
				this.a = name;
			}

			public override string Render(OutlineTree.DescribeOptions options)
			{
				return "extern " + a;
			}
		}
	}
}
