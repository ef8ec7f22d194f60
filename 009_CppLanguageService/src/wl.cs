using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

/// <summary>
/// One fix-it of a diagnostic: replace the text at l (length j) in file k with a, or, for a move,
/// move the text at i (length f) in file h there. Secondary (d) fix-its are offered only together
/// with a primary one.
/// </summary>
[Serializable]
public class wl
{
	public string k;
	public int l;
	public int j;
	public string a;
	/// <summary>The file the moved text comes from, or null when this is not a move.</summary>
	public string h;
	/// <summary>The offset of the moved text, or -1.</summary>
	public int i = -1;
	public int f;
	public bool d;

	/// <summary>
	/// Reads the fix-its the engine serialized for one diagnostic; null for no data.
	/// </summary>
	public static wl[] b(byte[] data)
	{
		if (data == null || data.Length == 0)
			return null;
		using (var stream = new MemoryStream(data))
			return (wl[])new BinaryFormatter().Deserialize(stream);
	}
}
