using System;

/// <summary>
/// What the engine reports about a use of a name that is not declared yet (e.g. a call of a
/// missing function): where the declaration could go (the scopes, innermost last), the arguments
/// it is used with and whether it would be a member.
/// </summary>
[Serializable]
public class CodeModel2
{
	[Flags]
	public enum TargetKind
	{
		/// <summary>A free function or global.</summary>
		None = 0,
		Member = 1,
		StaticMember = Member | 2,
	}

	/// <summary>
	/// A scope a declaration could be added to: a class or namespace, and the file and line of
	/// its declaration.
	/// </summary>
	[Serializable]
	public class SourceFile
	{
		/// <summary>The scope's own name.</summary>
		public string Name;
		/// <summary>The scope's name with the enclosing scopes, e.g. "ns::Cls".</summary>
		public string QualifiedName;
		public string FilePath;
		/// <summary>The 0-based line of the scope's declaration.</summary>
		public int Line;
		/// <summary>What kind of entity the scope is (a class, a namespace...).</summary>
		public SymbolKind Kind;

		public string FileName => FilePath;
		public string FullName => QualifiedName;

		public override string ToString()
		{
			return QualifiedName ?? Name ?? "";
		}
	}

	/// <summary>
	/// One argument of the use: the types its expression could be declared with, best first.
	/// </summary>
	[Serializable]
	public class FunctionArgument
	{
		public string[] Types;
		/// <summary>The argument expression as written.</summary>
		public string Expression;

		/// <summary>
		/// The name a parameter taking this argument gets: the expression when it is a plain
		/// identifier (e.g. "count"), the member name of a member access ("obj.count", "p->count"),
		/// else null.
		/// </summary>
		public string Name
		{
			get
			{
				string text = Expression?.Trim();
				if (string.IsNullOrEmpty(text))
					return null;
				int arrow = text.LastIndexOf("->", StringComparison.Ordinal);
				int cut = Math.Max(text.LastIndexOf('.'), arrow >= 0 ? arrow + 1 : -1);
				if (cut >= 0)
					text = text.Substring(cut + 1);
				if (text.Length == 0 || !(char.IsLetter(text[0]) || text[0] == '_'))
					return null;
				foreach (char c in text)
					if (!char.IsLetterOrDigit(c) && c != '_')
						return null;
				return text;
			}
		}
	}

	public TargetKind Kind;
	public FunctionArgument[] Arguments;
	public SourceFile[] Files;
	/// <summary>The types the result of the use could have, best first.</summary>
	public string[] TypeNames;
}
