using System.Xml.Serialization;

namespace BSPEngine
{
	/// <summary>
	/// A rule of KnownToolchains.xml for finding an installed toolchain through the registry: the
	/// value at PathDetectionKey gives a path, PathDetectionKeyStrip trailing components are dropped,
	/// PathDetectionSuffix is appended, and the folder counts only when ValidityTestFile is in it.
	/// A rule that is a whole Toolchain also defines the toolchain found (for folders without
	/// toolchain.xml).
	/// </summary>
	[XmlInclude(typeof(Toolchain))]
	public class ToolchainLoader
	{
		public string ToolchainID;
		public string PathDetectionKey;
		public int PathDetectionKeyStrip;
		public string PathDetectionSuffix;
		public string ValidityTestFile;
		/// <summary>
		/// Further rules that find folders by a path mask rather than through the registry.
		/// </summary>
		public ToolchainDetectionRule[] AutoDetectionRules;
	}
}
