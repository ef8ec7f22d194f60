using System.Runtime.InteropServices;

/// <summary>
/// A token the native code engine found in a document, as its token reader copies them into an
/// array: the byte offset where the token starts and its length.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct SourceToken
{
	public int Position;
	public int Length;

	public override string ToString() => Position + "+" + Length;
}
