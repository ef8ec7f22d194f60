using System.Collections.Generic;
using System.Linq;

namespace VisualGDB.Backend.NewToolchainEngine
{
	/// <summary>
	/// The toolchains installed on this computer, found once at construction through the registry
	/// and the detection rules of KnownToolchains.xml (see ToolchainLocator).
	/// </summary>
	public class InstalledToolchains
	{
		public const string KnownToolchainsFile = "KnownToolchains.xml";

		readonly List<ManagedToolchain> _Toolchains;

		public InstalledToolchains()
		{
			var locator = new ToolchainLocator(new RelativeFile(KnownToolchainsFile).FullPath);
			_Toolchains = locator.ToolchainsByDirectory.Values.Where(t => t?.Toolchain != null).Select(t => new ManagedToolchain(t)).ToList();
		}

		public IEnumerable<ManagedToolchain> All => _Toolchains;
	}
}
