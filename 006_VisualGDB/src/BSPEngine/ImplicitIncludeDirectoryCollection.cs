namespace BSPEngine
{
	/// <summary>
	/// One entry of IARIncludeDirectories.xml: the include directories the compiler searches by
	/// itself for one target, relative to the toolchain's directory.
	/// </summary>
	public class ImplicitIncludeDirectoryCollection
	{
		public string Target;
		public string[] Directories;

		public override string ToString() => Target;
	}
}
