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

		LoadedToolchain(ToolchainSource source, Toolchain toolchain)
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

		public override string ToString() => Toolchain?.ToolchainName ?? Directory;
	}
}
