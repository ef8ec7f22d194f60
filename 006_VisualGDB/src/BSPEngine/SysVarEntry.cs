namespace BSPEngine
{
	/// <summary>
	/// A system variable a BSP defines for its MCUs, written "Key=Value".
	/// </summary>
	public class SysVarEntry
	{
		public string Key;
		public string Value;

		public override string ToString() => Key + "=" + Value;

		public static SysVarEntry FromAEqualsBForm(string text)
		{
			int idx = text.IndexOf('=');
			if (idx < 0)
				return new SysVarEntry { Key = text, Value = "" };
			return new SysVarEntry { Key = text.Substring(0, idx), Value = text.Substring(idx + 1) };
		}
	}
}
