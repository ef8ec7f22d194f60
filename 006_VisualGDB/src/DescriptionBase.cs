/// <summary>
/// The outline description of one block of a source file (a call with a body, an extern
/// block...): its name and keyword, the text shown for it in the outline and its rendering.
/// </summary>
public abstract class DescriptionBase
{
	/// <summary>Where in the parsed file the block lies.</summary>
	public readonly SourcePosition2 Context;

	protected DescriptionBase(SourcePosition2 context)
	{
		Context = context;
	}

	/// <summary>The keyword that opens the block, or null when it has none.</summary>
	public virtual string Keyword => null;

	/// <summary>The block's name; by default its keyword.</summary>
	public virtual string Name => Keyword ?? GetType().Name;

	/// <summary>The text of the block's outline entry; by default its name.</summary>
	public virtual string DisplayText => Name;

	/// <summary>The one-line summary of the block; by default its outline text.</summary>
	public virtual string Summary => DisplayText;

	/// <summary>The block's header as source text.</summary>
	public abstract string Render(DescriptionRendering.RenderContext context);

	public override string ToString() => Summary;
}
