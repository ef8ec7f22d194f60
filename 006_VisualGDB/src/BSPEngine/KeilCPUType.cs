namespace BSPEngine
{
	/// <summary>
	/// One CPU of KeilCPUTypes.xml and the flags the clang-based compiler takes for it.
	/// </summary>
	public class KeilCPUType
	{
		public string ID;
		public string Name;
		public string ClangFlags;
		/// <summary>The same CPU's flags for the classic (armcc) compiler, assembler and linker.</summary>
		public string ClassicFlags;

		public override string ToString() => Name ?? ID;
	}
}
