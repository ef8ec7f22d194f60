/// <summary>
/// An icon of a build-mode action or menu item, named by its position in the icon strip that the
/// menu draws from.
/// </summary>
public struct IconReference
{
	public readonly int Index;

	private IconReference(int index)
	{
		Index = index;
	}

	public static IconReference FromIndex(int index)
	{
		return new IconReference(index);
	}

	public override string ToString()
	{
		return "Icon #" + Index;
	}
}
