namespace BSPEngine
{
	/// <summary>
	/// Names a toolchain by its ID and version, as projects store it.
	/// </summary>
	public struct ToolchainKey
	{
		public string ID;
		public ToolchainVersion Version;

		public ToolchainKey(string id, ToolchainVersion version)
		{
			ID = id;
			Version = version;
		}

		public override string ToString() => ID + " " + Version;
	}
}
