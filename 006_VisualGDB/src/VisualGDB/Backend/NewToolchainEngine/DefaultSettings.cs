using BSPEngine;

namespace VisualGDB.Backend.NewToolchainEngine
{
	/// <summary>
	/// The toolchain a toolchain selection starts with: a given key, or the last choice remembered
	/// in the registry for the same kind of target and host.
	/// </summary>
	public class DefaultSettings
	{
		public readonly ToolchainKey Key;

		/// <summary>
		/// The selection starts with the toolchain remembered in the registry, and the choice
		/// made is remembered there again.
		/// </summary>
		public readonly bool BackupFromRegistry;

		DefaultSettings(ToolchainKey key, bool backupFromRegistry)
		{
			Key = key;
			BackupFromRegistry = backupFromRegistry;
		}

		/// <summary>
		/// Starts with the last toolchain chosen for the same kind of target and host.
		/// </summary>
		public static DefaultSettings Instance => new DefaultSettings(default(ToolchainKey), true);

		/// <summary>
		/// Starts with the given toolchain, e.g. the one the project builds with now.
		/// </summary>
		public static DefaultSettings FromKey(ToolchainKey key) => new DefaultSettings(key, false);

		/// <summary>
		/// The toolchain key a plain selector preselects: the given key when it names a toolchain;
		/// an empty key (no ID) gives no preference, so the selector takes the first toolchain.
		/// A key with an ID but no version matches any version of that toolchain.
		/// </summary>
		public static ToolchainKey GetPreferredToolchain(ToolchainKey key) => key.ID == null ? default(ToolchainKey) : key;

		public override string ToString() => BackupFromRegistry ? "last used toolchain" : Key.ToString();
	}
}
