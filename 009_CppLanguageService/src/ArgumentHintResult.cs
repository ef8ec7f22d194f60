using System;

/// <summary>
/// The functions that can be called at a position where arguments are being typed, as the engine
/// lists them for the argument hint.
/// </summary>
[Serializable]
public class ArgumentHintResult
{
	/// <summary>One parameter of a function: its type and its name (null when the declaration gives none).</summary>
	[Serializable]
	public class Parameter
	{
		public string Type;
		public string Name;

		static readonly string[] TypeWords = { "int", "char", "short", "long", "float", "double", "bool", "void", "signed", "unsigned", "const", "volatile", "auto", "wchar_t", "char16_t", "char32_t" };

		/// <summary>A parameter as a declaration spells it ("const char *name", "int"): the identifier at its end is the name.</summary>
		public static Parameter Parse(string text)
		{
			text = (text ?? "").Trim();
			int end = text.Length, start = end;
			while (start > 0 && (char.IsLetterOrDigit(text[start - 1]) || text[start - 1] == '_'))
				start--;
			string type = text.Substring(0, start).Trim();
			string name = text.Substring(start);
			if (type.Length == 0 || name.Length == 0 || char.IsDigit(name[0]) || System.Array.IndexOf(TypeWords, name) >= 0 || text.IndexOf('(') >= 0)
				return new Parameter { Type = text };
			return new Parameter { Type = type, Name = name };
		}

		public override string ToString()
		{
			return Name == null ? Type : Type + (Type.EndsWith("*") || Type.EndsWith("&") ? "" : " ") + Name;
		}
	}

	[Serializable]
	public class Entry
	{
		public string Name;
		public string ReturnType;
		public Parameter[] Parameters;
		public string Comment;
		/// <summary>Where the function is declared ("file(line)"), or null.</summary>
		public string Location;
	}

	public Entry[] Entries;
	/// <summary>The index of the argument the caret is in.</summary>
	public int CurrentParameter;
	/// <summary>The 1-based line and the column where the call's argument list starts (0 when unknown).</summary>
	public int i, b;
	/// <summary>The 1-based line and the column where the argument the caret is in starts (0 when unknown).</summary>
	public int f, h;
}
