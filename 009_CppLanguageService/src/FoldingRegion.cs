using System;
using ZalmeZa;

/// <summary>
/// A region of a parsed file that belongs to one scope of the code (a function or class body):
/// where it starts and ends and the id of the scope in the parse data.
/// </summary>
[Serializable]
public struct FoldingRegion
{
	public SourceCoordinates Start;
	public SourceCoordinates End;
	public uint ScopeId;

	public FoldingRegion(SourceCoordinates start, SourceCoordinates end, uint scopeId)
	{
		Start = start;
		End = end;
		ScopeId = scopeId;
	}

	public bool Contains(SourceCoordinates point)
	{
		return point >= Start && point <= End;
	}
}
