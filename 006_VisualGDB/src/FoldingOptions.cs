/// <summary>
/// The options of the editor's folding that the outline blocks read: CollapseToDefinitionsAffectsComments
/// is set when "Collapse to Definitions" folds comments as well (the setting of that name).
/// </summary>
public class FoldingOptions
{
	public bool CollapseToDefinitionsAffectsComments;
}
