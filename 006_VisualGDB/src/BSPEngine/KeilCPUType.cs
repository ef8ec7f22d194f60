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

		public override string ToString() => Name ?? ID;
	}
}
