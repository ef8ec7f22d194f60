namespace BSPEngine
{
	/// <summary>
	/// A macro a compiler defines: NAME or NAME=VALUE.
	/// </summary>
	public class PreprocessorMacro
	{
		public string Key;
		public string Value;

		public override string ToString() => Value == null ? Key : Key + "=" + Value;

		/// <summary>
		/// Reads "NAME=VALUE". Without '=' the value is "1" when defaultToOne is set (what -DNAME
		/// means to a compiler), else null.
		/// </summary>
		public static PreprocessorMacro FromAEqualsBForm(string text, bool defaultToOne)
		{
			int idx = text.IndexOf('=');
			if (idx < 0)
				return new PreprocessorMacro { Key = text.Trim(), Value = defaultToOne ? "1" : null };
			return new PreprocessorMacro { Key = text.Substring(0, idx).Trim(), Value = text.Substring(idx + 1) };
		}
	}
}
