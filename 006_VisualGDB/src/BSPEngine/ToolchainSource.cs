using System.IO;

namespace BSPEngine
{
	/// <summary>
	/// Where a toolchain was found; Directory is its folder.
	/// </summary>
	public abstract class ToolchainSource
	{
		public abstract string Directory { get; }

		public virtual bool IsValid => Directory != null && System.IO.Directory.Exists(Directory);

		public override string ToString() => Directory;

		/// <summary>
		/// A folder given directly (by the user or by a caller that knows it).
		/// </summary>
		public class Other : ToolchainSource
		{
			readonly string _Directory;
			public Other(string directory) { _Directory = directory; }
			public override string Directory => _Directory;
		}

		/// <summary>
		/// A folder the user imported a toolchain from.
		/// </summary>
		public class Imported : Other
		{
			public Imported(string directory) : base(directory) { }
		}

		/// <summary>
		/// A toolchain whose files live in its own per-user data folder.
		/// </summary>
		public class AppdataDirectory : Other
		{
			public readonly string AppdataDir;
			public AppdataDirectory(string appdataDir, string directory) : base(directory) { AppdataDir = appdataDir; }
		}

		/// <summary>
		/// A folder found by a ToolchainLoader rule; RegistryPathComponents is the registry key the
		/// path came from, split at '\', so versions can be read from it.
		/// </summary>
		public class AutoDetected : Other
		{
			public readonly string[] RegistryPathComponents;
			public readonly string RegistryKeyName;

			public AutoDetected(string directory, string[] registryPathComponents, string registryKeyName) : base(directory)
			{
				RegistryPathComponents = registryPathComponents;
				RegistryKeyName = registryKeyName;
			}
		}

		/// <summary>
		/// A folder recorded as a registry value.
		/// </summary>
		public class RegistryKey : ToolchainSource
		{
			readonly string _Directory;

			public RegistryKey(Microsoft.Win32.RegistryKey key, string valueName)
			{
				var value = key?.GetValue(valueName) as string;
				_Directory = string.IsNullOrEmpty(value) ? null : Path.GetFullPath(value.TrimEnd('\\', '/'));
			}

			public override string Directory => _Directory;
		}

		/// <summary>
		/// A folder that another program registered for us.
		/// </summary>
		public class ThirdPartyRegistryKey : RegistryKey
		{
			public ThirdPartyRegistryKey(Microsoft.Win32.RegistryKey key, string valueName) : base(key, valueName) { }
		}
	}
}
