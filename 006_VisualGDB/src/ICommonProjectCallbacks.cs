/// <summary>
/// What the common project implementation asks of the project standing on it: the tree model that
/// the project's code model is shown in.
/// </summary>
internal interface ICommonProjectCallbacks<_CodeModel>
{
	ModelTree<_CodeModel> TreeModel { get; }
}
