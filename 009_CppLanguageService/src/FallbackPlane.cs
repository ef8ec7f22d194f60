/// <summary>
/// The CodeJumps plane used when no other plane fits a symbol: the plain references to it, shown
/// as a list of quoted lines.
/// </summary>
internal class FallbackPlane : ICodeJumpPlaneEx
{
	public string Name => "References";

	public bool IsQuickInfo => false;

	public bool ShowsLabels => false;

	public CodeMapRelationKind Targets => CodeMapRelationKind.References;

	public bool CanJumpTo(SymbolKind kind)
	{
		return true;
	}

	public string GetJumpLabel(SymbolKind kind)
	{
		return "references";
	}

	/// <summary>"3 references", "1 reference" or "no references"; "Found ..." on the status bar.</summary>
	public string BuildJumpLabel(SymbolKind kind, int count, int total, bool fromStatusBar)
	{
		string result = count == 0 ? "no references" : count + (count == 1 ? " reference" : " references");
		return fromStatusBar ? "Found " + result : result;
	}

	public bool OverlapsWith(ICodeJumpPlaneEx other)
	{
		return other is FallbackPlane;
	}

	public override string ToString()
	{
		return Name;
	}
}
