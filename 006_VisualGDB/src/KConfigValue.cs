using System.Globalization;

/// <summary>
/// The value of one KConfig option as a configuration file stores it: "y"/"n" for booleans,
/// a quoted string, or a decimal or hexadecimal number. A disabled boolean is written as
/// "# CONFIG_X is not set".
/// </summary>
public class KConfigValue
{
	/// <summary>The value as it follows '=' in the file (strings keep their quotes).</summary>
	public readonly string RawValue;

	public KConfigValue(string rawValue)
	{
		RawValue = rawValue ?? "n";
	}

	public static KConfigValue Create(bool value) => new KConfigValue(value ? "y" : "n");

	public static KConfigValue Create(string value) => new KConfigValue("\"" + (value ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"");

	public static KConfigValue Create(long value) => new KConfigValue(value.ToString(CultureInfo.InvariantCulture));

	/// <summary>True for a boolean or tristate option set to "y" or "m".</summary>
	public bool IsEnabled => RawValue == "y" || RawValue == "m";

	public bool IsString => RawValue.Length >= 2 && RawValue[0] == '"' && RawValue[RawValue.Length - 1] == '"';

	/// <summary>The text of a string value without quotes and escapes; other values as they are.</summary>
	public string StringValue
	{
		get
		{
			if (!IsString)
				return RawValue;
			return RawValue.Substring(1, RawValue.Length - 2).Replace("\\\"", "\"").Replace("\\\\", "\\");
		}
	}

	/// <summary>The value of a decimal or "0x" hexadecimal number, or null for other values.</summary>
	public long? NumericValue
	{
		get
		{
			long result;
			if (RawValue.StartsWith("0x") || RawValue.StartsWith("0X"))
				return long.TryParse(RawValue.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out result) ? result : (long?)null;
			return long.TryParse(RawValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : (long?)null;
		}
	}

	public override string ToString() => RawValue;
}
