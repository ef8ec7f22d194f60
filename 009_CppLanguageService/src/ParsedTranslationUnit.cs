using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

/// <summary>
/// A parsed translation unit held by the engine: the language service asks it for its parse
/// results and runs queries on it while the file stays open. This part holds the records it
/// hands out; the queries, which need the parser, are in ParsedTranslationUnit.Engine.cs.
/// </summary>
internal partial class ParsedTranslationUnit : MarshalByRefObject, IDisposable
{
	/// <summary>
	/// Everything the engine exports about one parse of a file at once.
	/// </summary>
	[Serializable]
	public class ParseResults
	{
		/// <summary>The semantic data block (read with DebugData.Read), or null.</summary>
		public byte[] DebugBlock;
		/// <summary>Extra data kept for the code explorer.</summary>
		public byte[] Payload;
		/// <summary>The names the file declares.</summary>
		public string[] Names;
		/// <summary>What each identifier token is, for coloring.</summary>
		public ColorizeResult[] ColorizeResults;
		/// <summary>The types the parser inferred, serialized.</summary>
		public byte[] InferenceData;
		/// <summary>The code quotes block (read with ReadQuotes), or null.</summary>
		public byte[] Quotes;
		/// <summary>The diagnostics with their fix-its.</summary>
		public DirectoryMatcher.s2[] Diagnostics;
		/// <summary>The include directories the unit was parsed with (its -I arguments), in order.</summary>
		public string[] IncludeDirectories;
	}

	/// <summary>
	/// A place in a source file that a parse result quotes (e.g. where a macro used here is
	/// defined).
	/// </summary>
	[Serializable]
	public struct QuoteReference
	{
		/// <summary>The file.</summary>
		public string File;
		/// <summary>The offset in the file.</summary>
		public int Offset;
	}

	[Serializable]
	public class QuoteBlock
	{
		public QuoteReference[] References;
	}

	/// <summary>
	/// Reads the code quotes block of a parse result; null for no data.
	/// </summary>
	public static QuoteBlock ReadQuotes(byte[] data)
	{
		if (data == null || data.Length == 0)
			return null;
		using (var stream = new MemoryStream(data))
			return (QuoteBlock)new BinaryFormatter().Deserialize(stream);
	}
}
