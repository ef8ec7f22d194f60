using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Reads and writes the values of structured CMake properties (ArgumentModel.IListValues) as
/// strings, string lists and flags, whatever kind of value the property is: a single value, an
/// array, a list of commands or an on/off flag.
/// </summary>
internal static class ConfigValueParser
{
	/// <summary>The values a flag property is written as when it has no on/off form of its own.</summary>
	const string TrueValue = "1", FalseValue = "0";

	/// <summary>
	/// All values of the property: the entries of a list or an array, or the single value (none
	/// when it is empty).
	/// </summary>
	public static string[] GetList(ArgumentModel.IListValues property)
	{
		switch (property)
		{
			case null:
				return new string[0];
			case ArgumentModel.ICommandSet commands:
				return commands.Names ?? commands.Commands.Select(c => c.Title).ToArray();
			case ArgumentModel.IArrayHolder array:
				return array.Values ?? new string[0];
			case ArgumentModel.IToggleable toggle:
				return new[] { toggle.IsEnabled ? TrueValue : FalseValue };
			default:
				string value = GetString(property);
				return string.IsNullOrEmpty(value) ? new string[0] : new[] { value };
		}
	}

	/// <summary>The single value of the property; for a list, its entries joined by spaces.</summary>
	public static string GetString(ArgumentModel.IListValues property)
	{
		switch (property)
		{
			case null:
				return null;
			case ArgumentModel.IToggleable toggle:
				return toggle.IsEnabled ? TrueValue : FalseValue;
			case ArgumentModel.IValueHolder holder:
				return holder.FirstValue;
			case ArgumentModel.IEditableNamed named:
				return named.FirstValue;
			default:
				return string.Join(" ", GetList(property));
		}
	}

	/// <summary>Replaces the value of the property with <paramref name="value"/>.</summary>
	public static void SetString(ArgumentModel.IListValues property, string value)
	{
		switch (property)
		{
			case null:
				throw new ArgumentNullException(nameof(property));
			case ArgumentModel.IToggleable toggle:
				toggle.IsEnabled = ParseBSPBool(value);
				break;
			case ArgumentModel.IValueHolder holder:
				holder.FirstValue = value;
				break;
			case ArgumentModel.IEditableNamed named:
				named.FirstValue = value;
				break;
			default:
				SetList(property, string.IsNullOrEmpty(value) ? new string[0] : new[] { value });
				break;
		}
	}

	/// <summary>Replaces the entries of a list property with <paramref name="values"/>, in order.</summary>
	public static void SetList(ArgumentModel.IListValues property, string[] values)
	{
		values = values ?? new string[0];
		switch (property)
		{
			case null:
				throw new ArgumentNullException(nameof(property));
			case ArgumentModel.ICommandSet commands:
				commands.SetNames(values);
				break;
			case ArgumentModel.IArrayHolder array:
				array.Values = values;
				break;
			case ArgumentModel.IValueHolder _:
			case ArgumentModel.IEditableNamed _:
				SetString(property, string.Join(" ", values));
				break;
			default:
				throw new Exception("Cannot store a list in a property of type " + property.GetType().Name);
		}
	}

	/// <summary>Turns a flag property on or off.</summary>
	public static void SetBool(ArgumentModel.IListValues property, bool value)
	{
		if (property is ArgumentModel.IToggleable toggle)
			toggle.IsEnabled = value;
		else
			SetString(property, value ? TrueValue : FalseValue);
	}

	/// <summary>
	/// Appends the values after the existing entries. Values already in the list are appended
	/// again (flag lists such as "-u a -u b" repeat entries); callers check first where that matters.
	/// </summary>
	public static void AddValues(ArgumentModel.IListValues property, string[] values)
	{
		var added = (values ?? new string[0]).Where(v => !string.IsNullOrEmpty(v));
		SetList(property, GetList(property).Concat(added).ToArray());
	}

	/// <summary>Removes every occurrence of <paramref name="value"/> from the list.</summary>
	public static void RemoveValue(ArgumentModel.IListValues property, string value)
	{
		var current = GetList(property);
		if (current.Contains(value))
			SetList(property, current.Where(v => v != value).ToArray());
	}

	/// <summary>
	/// A path as a BSP target file writes it, turned back into the placeholders the project
	/// settings use (the reverse of ConditionTranslator.ConvertPlaceholders): ${BSP_ROOT} becomes
	/// $$SYS:BSP_ROOT$$, ${BSP_MCU} $$SYS:MCU_ID$$, ${BSP_MCU_FAMILY} $$SYS:FAMILY_ID$$,
	/// ${BSP_CONFIGURATION_a__b} $$a:b$$ and $ENV{TOOLCHAIN_ROOT} $(ToolchainDir).
	/// </summary>
	public static string ParseBSPVariable(string value)
	{
		if (string.IsNullOrEmpty(value) || value.IndexOf('$') < 0)
			return value;
		value = value.Replace("$ENV{TOOLCHAIN_ROOT}", "$(ToolchainDir)");
		return System.Text.RegularExpressions.Regex.Replace(value, @"\$\{([A-Za-z0-9_.]+)\}", m =>
		{
			string name = m.Groups[1].Value;
			switch (name)
			{
				case "BSP_ROOT":
					return "$$SYS:BSP_ROOT$$";
				case "BSP_MCU":
					return "$$SYS:MCU_ID$$";
				case "BSP_MCU_FAMILY":
					return "$$SYS:FAMILY_ID$$";
			}
			const string ConfigurationPrefix = "BSP_CONFIGURATION_";
			if (name.StartsWith(ConfigurationPrefix))
				return "$$" + name.Substring(ConfigurationPrefix.Length).Replace("__", ":") + "$$";
			return m.Value;
		});
	}

	/// <summary>
	/// A CMake truth value: 1, ON, YES, TRUE, Y or a non-zero number are true, anything else (0,
	/// OFF, NO, FALSE, N, IGNORE, NOTFOUND, *-NOTFOUND or empty) is false.
	/// </summary>
	public static bool ParseBSPBool(string value)
	{
		value = value?.Trim();
		if (string.IsNullOrEmpty(value))
			return false;
		switch (value.ToUpperInvariant())
		{
			case "1":
			case "ON":
			case "YES":
			case "TRUE":
			case "Y":
				return true;
		}
		return double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double number) && number != 0;
	}
}
