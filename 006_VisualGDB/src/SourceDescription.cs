public abstract partial class SourceDescription
{
	public partial class DescriptionSet : SourceDescription
	{
		public class CallDescription : DescriptionBase
		{
			readonly string name;
			readonly string[] arguments;

			public CallDescription(SourcePosition2 context, string name, string[] arguments)
				: base(context)
			{
				this.name = name;
				this.arguments = arguments;
			}

			public string Signature
			{
				get
				{
					// An else clause has no argument list, so its name is returned bare.
					if (name == "else")
						return name;
					// Arguments are joined by spaces, not commas: name if with arguments a and b
					// gives "if (a b)".
					return name + " (" + string.Join(" ", arguments) + ")";
				}
			}

			/// <summary>
			/// Adds a body placeholder after the signature; Render returns the signature without
			/// it.
			/// </summary>
			public override string DisplayText => Signature + " { ... }";

			public override string Name => name;

			public override string Render(DescriptionRendering.RenderContext context) => Signature;
		}

		public class ExternDescription : DescriptionBase
		{
			readonly string name;

			public ExternDescription(SourcePosition2 context, string name)
				: base(context)
			{
				this.name = name;
			}

			/// <summary>
			/// Summary shows the body placeholder, while Render returns only the keyword and the
			/// name.
			/// </summary>
			public override string Summary => "extern " + name + " { ... }";

			public override string Keyword => "extern";

			public override string Render(DescriptionRendering.RenderContext context) => "extern " + name;
		}
	}
}
