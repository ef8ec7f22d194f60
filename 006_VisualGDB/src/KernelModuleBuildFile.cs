using System.Collections.Generic;

/// <summary>
/// What the build of a kernel configuration reported about its sources: every C or assembler
/// file that was compiled, with the command-line flags it was compiled with, and for each build
/// variant (another configuration of the same module) the files compiled under it. The kernel
/// project's IntelliSense setup turns each file into an indexing package.
/// </summary>
internal class KernelModuleBuildFile
{
	/// <summary>One compiled file: its path as the build reported it and its compiler flags.</summary>
	public class CompiledFile
	{
		public ProjectItem.NormalizedPath File;
		public string Flags;

		public override string ToString() => File.Path;
	}

	/// <summary>A file of a variant, with the condition (e.g. the configuration symbol) it is built under.</summary>
	public class VariantEntry
	{
		public CompiledFile Item;
		public string Condition;

		public override string ToString() => Item + (Condition == null ? "" : " [" + Condition + "]");
	}

	/// <summary>The files that one build variant compiles.</summary>
	public class Variant
	{
		public List<VariantEntry> Files = new List<VariantEntry>();
	}

	/// <summary>The files compiled by the main build.</summary>
	public List<CompiledFile> SourceFiles = new List<CompiledFile>();

	/// <summary>The build variants by name.</summary>
	public Dictionary<string, Variant> Variants = new Dictionary<string, Variant>();
}
