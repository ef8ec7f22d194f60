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
		/// True for sources that a registration put on the list (a registry value or a per-user
		/// folder), which Unregister can take off again.
		/// </summary>
		public virtual bool CanUnregister => false;

		public virtual void Unregister()
		{
			throw new System.InvalidOperationException("The toolchain in " + Directory + " was found automatically and cannot be removed from the list");
		}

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

			public override bool CanUnregister => AppdataDir != null;

			/// <summary>
			/// Deletes the per-user folder that lists the toolchain; the toolchain's own files stay.
			/// </summary>
			public override void Unregister()
			{
				if (System.IO.Directory.Exists(AppdataDir))
					System.IO.Directory.Delete(AppdataDir, true);
			}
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
			readonly string _KeyName, _ValueName;

			public RegistryKey(Microsoft.Win32.RegistryKey key, string valueName)
			{
				var value = key?.GetValue(valueName) as string;
				_Directory = string.IsNullOrEmpty(value) ? null : Path.GetFullPath(value.TrimEnd('\\', '/'));
				_KeyName = key?.Name;
				_ValueName = valueName;
			}

			public override string Directory => _Directory;

			public override bool CanUnregister => _KeyName != null && _ValueName != null;

			/// <summary>
			/// Deletes the registry value that lists the toolchain. The key is opened again for
			/// writing, since the one it was read from may be read-only.
			/// </summary>
			public override void Unregister()
			{
				int split = _KeyName.IndexOf('\\');
				var root = _KeyName.StartsWith("HKEY_LOCAL_MACHINE") ? Microsoft.Win32.Registry.LocalMachine : Microsoft.Win32.Registry.CurrentUser;
				using (var key = root.OpenSubKey(_KeyName.Substring(split + 1), true))
					key?.DeleteValue(_ValueName, false);
			}
		}

		/// <summary>
		/// A folder found by one of a loader's AutoDetectionRules.
		/// </summary>
		public class AutoDetectedAdvanced : Other
		{
			public readonly ToolchainDetectionRule Rule;

			public AutoDetectedAdvanced(string directory, ToolchainDetectionRule rule) : base(directory)
			{
				Rule = rule;
			}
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
