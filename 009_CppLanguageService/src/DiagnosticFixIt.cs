using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

/// <summary>
/// One fix-it of a diagnostic: replace the text at Offset (Length) in File with Replacement, or, for a move,
/// move the text at MovedFromOffset (MovedLength) in MovedFromFile there. Secondary (IsSecondary) fix-its are offered only together
/// with a primary one.
/// </summary>
[Serializable]
public class DiagnosticFixIt
{
	public string File;
	public int Offset;
	public int Length;
	public string Replacement;
	/// <summary>The file the moved text comes from, or null when this is not a move.</summary>
	public string MovedFromFile;
	/// <summary>The offset of the moved text, or -1.</summary>
	public int MovedFromOffset = -1;
	public int MovedLength;
	public bool IsSecondary;

	/// <summary>
	/// Reads the fix-its the engine serialized for one diagnostic; null for no data.
	/// </summary>
	public static DiagnosticFixIt[] Read(byte[] data)
	{
		if (data == null || data.Length == 0)
			return null;
		using (var stream = new MemoryStream(data))
			return (DiagnosticFixIt[])new BinaryFormatter().Deserialize(stream);
	}
}
