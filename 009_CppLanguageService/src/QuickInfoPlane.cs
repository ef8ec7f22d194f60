/// <summary>
/// The quick info plane of a CodeJumps popup: it shows the symbol's tooltip and starts no search.
/// </summary>
internal class QuickInfoPlane : ICodeJumpPlaneEx
{
	public string Name => "Quick Info";

	public bool IsQuickInfo => true;

	public bool ShowsLabels => false;

	public CodeMapRelationKind Targets => CodeMapRelationKind.None;

	public bool CanJumpTo(SymbolKind kind)
	{
		return true;
	}

	public string GetJumpLabel(SymbolKind kind)
	{
		return "quick info";
	}

	public string BuildJumpLabel(SymbolKind kind, int count, int total, bool fromStatusBar)
	{
		return "";
	}

	public bool OverlapsWith(ICodeJumpPlaneEx other)
	{
		return false;
	}

	public override string ToString()
	{
		return Name;
	}
}
