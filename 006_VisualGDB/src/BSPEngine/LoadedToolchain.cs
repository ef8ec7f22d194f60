using System.Collections.Generic;
using System.IO;

namespace BSPEngine
{
	/// <summary>
	/// A toolchain found on disk, with the definition read from its toolchain.xml.
	/// </summary>
	public class LoadedToolchain
	{
		public const string DefinitionFileName = "toolchain.xml";

		public readonly ToolchainSource Source;
		public readonly Toolchain Toolchain;

		public string Directory => Source.Directory;

		/// <summary>
		/// The ID and version that project settings name the toolchain by.
		/// </summary>
		public ToolchainKey Key => new ToolchainKey(Toolchain?.ToolchainID, Toolchain?.Version ?? default(ToolchainVersion));

		/// <summary>
		/// A toolchain whose definition is already at hand (e.g. one being imported or edited).
		/// </summary>
		public LoadedToolchain(ToolchainSource source, Toolchain toolchain)
		{
			Source = source;
			Toolchain = toolchain;
		}

		/// <summary>
		/// Reads toolchain.xml from the source's folder. A folder without one takes a copy of
		/// fallbackDefinition (a detection rule that found the folder); with neither, null.
		/// </summary>
		public static LoadedToolchain Load(ToolchainSource source, Toolchain fallbackDefinition)
		{
			string fn = Path.Combine(source.Directory, DefinitionFileName);
			Toolchain toolchain;
			if (File.Exists(fn))
				toolchain = XmlTools.LoadObject<Toolchain>(fn);
			else if (fallbackDefinition != null)
				toolchain = fallbackDefinition.ShallowClone();
			else
				return null;
			return new LoadedToolchain(source, toolchain);
		}

		/// <summary>
		/// The BSPs shipped inside the toolchain's folder; each is loaded as the caller iterates.
		/// </summary>
		public IEnumerable<LoadedBSP> LoadBuiltInBSPs()
		{
			foreach (var dir in Toolchain?.BuiltInBSPs ?? new string[0])
				yield return LoadedBSP.Load(new BSPSummary(Path.Combine(Directory, dir)), this, LoadedBSP.BSPSource.BuiltIn);
		}

		/// <summary>
		/// Tool paths are written against this marker, which stands for the toolchain's folder
		/// wherever the toolchain is used from.
		/// </summary>
		public const string DirectoryMarker = "$(ToolchainDir)";

		string BinaryDirectoryPath => Path.Combine(Directory, Toolchain.BinaryDirectory ?? "bin");

		string MarkedPath(string fullPath) => DirectoryMarker + fullPath.Substring(Directory.Length);

		/// <summary>
		/// The path of a tool in BinaryDirectory: executableName when given, else Prefix + tool.
		/// The ".exe" extension is added when such a file is there, or always when forceExtensions
		/// is set; e.g. "$(ToolchainDir)\bin\arm-none-eabi-gcc.exe".
		/// </summary>
		public string MakeToolName(string tool, bool forceExtensions, string executableName)
		{
			string path = Path.Combine(BinaryDirectoryPath, executableName ?? (Toolchain.Prefix + tool));
			if (!path.EndsWith(".exe", System.StringComparison.InvariantCultureIgnoreCase) && (forceExtensions || File.Exists(path + ".exe")))
				path += ".exe";
			return MarkedPath(path);
		}

		/// <summary>
		/// The toolchain's own make, or null when BinaryDirectory has none (callers then use the
		/// one they ship).
		/// </summary>
		public string GetGNUMakePath(bool forceExtensions) => FindBundledTool("make");

		public string GetNinjaPath(bool forceExtensions) => FindBundledTool("ninja");

		string FindBundledTool(string tool)
		{
			string path = Path.Combine(BinaryDirectoryPath, tool);
			if (File.Exists(path + ".exe"))
				return MarkedPath(path + ".exe");
			if (File.Exists(path))
				return MarkedPath(path);
			return null;
		}

		/// <summary>
		/// Writes the toolchain's tools as makefile variables: ToolchainDir (the folder the tool paths
		/// start with) and CC, CXX, LD (linking through the C++ driver), AR and OBJCOPY, in the form
		/// MakeToolName gives, with forward slashes.
		/// </summary>
		public void WriteToMakeFile(TextWriter writer)
		{
			writer.WriteLine("#Toolchain");
			writer.WriteLine("ToolchainDir := " + Directory.Replace('\\', '/'));
			writer.WriteLine("CC := " + MakeToolName("gcc", false, Toolchain.GCCExecutable).Replace('\\', '/'));
			writer.WriteLine("CXX := " + MakeToolName("g++", false, Toolchain.GXXExecutable).Replace('\\', '/'));
			writer.WriteLine("LD := $(CXX)");
			writer.WriteLine("AR := " + MakeToolName("ar", false, null).Replace('\\', '/'));
			writer.WriteLine("OBJCOPY := " + MakeToolName("objcopy", false, null).Replace('\\', '/'));
			writer.WriteLine("");
		}

		/// <summary>
		/// PATH entries for running the tools: BinaryDirectory first, then AdditionalPathDirectories
		/// (relative to the toolchain's folder).
		/// </summary>
		public string[] GetAdditionalPath(bool forceExtensions)
		{
			var result = new List<string> { MarkedPath(BinaryDirectoryPath) };
			foreach (var dir in Toolchain.AdditionalPathDirectories ?? new string[0])
				result.Add(MarkedPath(Path.Combine(Directory, dir)));
			return result.ToArray();
		}

		public override string ToString() => Toolchain?.ToolchainName ?? Directory;
	}
}
