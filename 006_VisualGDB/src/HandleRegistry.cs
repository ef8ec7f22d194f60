using System.Collections.Generic;

/// <summary>
/// A shared list of item handles; each ItemHandle adds itself here when constructed.
/// </summary>
internal class HandleRegistry
{
	public List<ItemHandle> Items = new List<ItemHandle>();
}
