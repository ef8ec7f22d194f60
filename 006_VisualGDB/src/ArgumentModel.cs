/*
 * Supplies ParsedName, which splits text such as "Speed [Fast]" into a stored name and a display
 * label and formats them back, along with the interfaces for values, editors, toggles and command
 * sets that other code implements.
 */
using System;
using System.Collections.Generic;
using MeldeTia.Tools;

public static partial class ArgumentModel
{
	public struct ParsedName
	{
		public readonly string Name;
		public readonly string Display;
		public readonly string Prefix;

		public ParsedName(string name, string display, string prefix = null)
		{
			// Only names containing a double quote go through SizeFormatter.Unquote; a null or
			// unquoted name is stored as given.
			if (name != null && name.Contains("\""))
				Name = SizeFormatter.Unquote(name);
			else
				Name = name;
			Prefix = prefix;
			Display = display;
		}

		public static ParsedName Parse(string text)
		{
			if (text == null)
				return new ParsedName(null, null, null);
			// Text before the first '[' becomes the name, and text after it, trimmed of spaces,
			// tabs and ']', becomes the label: "Speed [Fast]" gives Name "Speed", Display "Fast".
			// Without '[' both fields hold the full untrimmed text.
			int index = text.IndexOf('[');
			if (index != -1)
				return new ParsedName(text.Substring(0, index).Trim(), text.Substring(index + 1).Trim(' ', '\t', ']'), null);
			return new ParsedName(text, text, null);
		}

		public override string ToString()
		{
			// A plain name prints alone, but "Speed [Fast]" prints "Fast (Speed)". "[Fast]" has an
			// empty name, so it prints just "Fast".
			if (Display == Name || string.IsNullOrEmpty(Display))
				return Name;
			if (string.IsNullOrEmpty(Name))
				return Display;
			return Display + " (" + Prefix + Name + ")";
		}

		public static ParsedName[] ParseAll(string text)
		{
			// Each '|'-separated piece is parsed separately, so "a|b [B]" yields two names.
			return DataExtensions.ArraySelect<string, ParsedName>(text.Split('|'), s => Parse(s));
		}
	}

	public interface IResolver
	{
		IListEditor Resolve(BacktraceContext context, ICommandSet commands);
	}

	public interface IEntrySet
	{
		IEnumerable<StatementBase> Items { get; }
		IEnumerable<KeyValuePair<string, IListValues>> Pairs { get; }
		IListValues FindEntry(string name, bool required = true);
	}

	public interface INamed
	{
		string Title { get; set; }
	}

	public interface IEditableNamed : IListValues
	{
		string FirstValue { get; set; }
		string Label { get; }
	}

	public interface IPathNamed : IEditableNamed, IListValues
	{
		string Path { get; }
		string Combine(string path);
	}

	public interface IToggleable : IValueHolder, IListValues
	{
		bool IsEnabled { get; set; }
	}

	public interface IListEditor : ICommandSet, IListValues
	{
		void SplitInto(ref string[] values, char separator);
	}

	public interface IArrayHolder : IListValues
	{
		string[] Values { get; set; }
		string[] Defaults { get; }
	}

	public interface IValueHolder : IListValues
	{
		string FirstValue { get; set; }
		ParsedName[] Choices { get; }
		ParsedName Selected { get; }
		bool IsReadOnly { get; }
	}

	public interface ISymbol : IEditableNamed, IListValues
	{
		char Symbol { get; }
	}

	public interface ICommandSet : IListValues
	{
		IEnumerable<INamed> Commands { get; }
		bool Contains(INamed command);
		INamed Find(INamed command, ExecutionMode mode, string name);
		string[] Names { get; }
		void SetNames(string[] names);
	}

	public interface IRunnable : INamed
	{
		void Run();
	}

	public struct ParameterSlot
	{
		public IListValues Owner;
		public string Description;
		public string DefaultValue;
		public char Kind;
	}
}
