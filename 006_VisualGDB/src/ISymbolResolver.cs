/// <summary>
/// Resolves a name to a BuildContext and takes the text by reference, so it can change it.
/// </summary>
internal interface ISymbolResolver
{
	int Priority { get; }
	BuildContext Resolve(string name, ref WrappedString text);
}
