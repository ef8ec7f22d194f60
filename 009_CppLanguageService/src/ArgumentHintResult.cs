using System;

/// <summary>
/// The functions that can be called at a position where arguments are being typed, as the engine
/// lists them for the argument hint.
/// </summary>
[Serializable]
public class ArgumentHintResult
{
	[Serializable]
	public class Entry
	{
		public string Name;
		public string ReturnType;
		public string[] Parameters;
		public string Comment;
		/// <summary>Where the function is declared ("file(line)"), or null.</summary>
		public string Location;
	}

	public Entry[] Entries;
	/// <summary>The index of the argument the caret is in.</summary>
	public int CurrentParameter;
	/// <summary>The 1-based line and the column where the call's argument list starts (0 when unknown).</summary>
	public int i, b;
	/// <summary>The 1-based line and the column where the argument the caret is in starts (0 when unknown).</summary>
	public int f, h;
}
