/// <summary>
/// The options of the editor's folding that the outline blocks read: a is set when "Collapse to
/// Definitions" folds comments as well (the CollapseToDefinitionsAffectsComments setting).
/// </summary>
public class ml3
{
	public bool a;
}
