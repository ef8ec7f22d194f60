/// <summary>
/// A named block of bytes read from a settings store; a default payload has neither.
/// </summary>
public struct BinaryPayload
{
	public string Name;
	public byte[] Data;
}
