using System.Runtime.InteropServices;

/// <summary>
/// One group of a regex match: where it starts in the input, its length and its text. The native
/// engine fills arrays of these, so the layout is sequential.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct MatchGroup
{
	public int Offset;
	public int Length;
	public string Content;

	public int Index => this.Offset;

	/// <summary>The group's text; empty for a group that took part in no match.</summary>
	public string Value => this.Content ?? "";

	public string a => this.Value;

	public override string ToString()
	{
		return this.Value;
	}
}
