namespace BSPEngine
{
	/// <summary>
	/// The version of a toolchain package: its GCC and GDB versions and the package revision, written
	/// as "GCC/GDB/rN" (e.g. "9.2.1/8.3.0/r2").
	/// </summary>
	public struct ToolchainVersion
	{
		public string GCC;
		public string GDB;
		public int Revision;

		public ToolchainVersion(string gcc, string gdb, int revision)
		{
			GCC = gcc;
			GDB = gdb;
			Revision = revision;
		}

		public override string ToString() => $"{GCC}/{GDB}/r{Revision}";

		/// <summary>
		/// Reads the "GCC/GDB/rN" form; missing parts stay empty (revision 0).
		/// </summary>
		public static ToolchainVersion TryParse(string text)
		{
			var result = new ToolchainVersion();
			var parts = (text ?? "").Split('/');
			if (parts.Length > 0 && parts[0] != "")
				result.GCC = parts[0];
			if (parts.Length > 1)
				result.GDB = parts[1];
			if (parts.Length > 2 && parts[2].StartsWith("r"))
				int.TryParse(parts[2].Substring(1), out result.Revision);
			return result;
		}
	}
}
