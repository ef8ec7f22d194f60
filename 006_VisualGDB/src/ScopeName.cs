using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

/// <summary>
/// A C++ scope given by its qualified name (ns::Class::Inner), as the outline groups the
/// definitions made outside their class or namespace. Two scope names with the same components
/// are equal. Parse splits a name at the "::" that stand outside template arguments, so
/// "std::map&lt;a::b, c&gt;::iterator" has the components std, map&lt;a::b, c&gt; and iterator.
/// </summary>
public sealed class ScopeName : IEquatable<ScopeName>
{
	readonly string[] _Components;

	public ScopeName(IEnumerable<string> components)
	{
		_Components = (components ?? Enumerable.Empty<string>()).Where(c => !string.IsNullOrEmpty(c)).ToArray();
		if (_Components.Length == 0)
			throw new ArgumentException("A scope name needs at least one component");
	}

	/// <summary>The parts of the name, outermost first.</summary>
	public IReadOnlyList<string> Components => _Components;

	/// <summary>The innermost part, e.g. "Inner" for ns::Class::Inner.</summary>
	public string Name => _Components[_Components.Length - 1];

	/// <summary>The enclosing scope; null for a scope directly in the global namespace.</summary>
	public ScopeName Parent => _Components.Length == 1 ? null : new ScopeName(_Components.Take(_Components.Length - 1));

	/// <summary>
	/// Splits a qualified name into a scope name; a leading "::" (the global namespace) is
	/// dropped. Returns null for an empty name.
	/// </summary>
	public static ScopeName Parse(string qualifiedName)
	{
		if (string.IsNullOrWhiteSpace(qualifiedName))
			return null;

		var parts = new List<string>();
		var current = new StringBuilder();
		int depth = 0;
		for (int i = 0; i < qualifiedName.Length; i++)
		{
			char c = qualifiedName[i];
			if (c == '<' || c == '(' || c == '[')
				depth++;
			else if ((c == '>' || c == ')' || c == ']') && depth > 0)
				depth--;
			else if (c == ':' && depth == 0 && i + 1 < qualifiedName.Length && qualifiedName[i + 1] == ':')
			{
				parts.Add(current.ToString().Trim());
				current.Clear();
				i++;
				continue;
			}
			current.Append(c);
		}
		parts.Add(current.ToString().Trim());

		var components = parts.Where(p => p.Length > 0).ToArray();
		return components.Length == 0 ? null : new ScopeName(components);
	}

	/// <summary>True when this scope is the other one or encloses it.</summary>
	public bool Contains(ScopeName other)
	{
		if (other == null || other._Components.Length < _Components.Length)
			return false;
		for (int i = 0; i < _Components.Length; i++)
			if (_Components[i] != other._Components[i])
				return false;
		return true;
	}

	/// <summary>
	/// The part of this name below the given enclosing scope (ns::A::B below ns gives A::B);
	/// the whole name when the scope does not enclose it, null when the two are the same.
	/// </summary>
	public ScopeName RelativeTo(ScopeName enclosing)
	{
		if (enclosing == null || !enclosing.Contains(this))
			return this;
		if (enclosing._Components.Length == _Components.Length)
			return null;
		return new ScopeName(_Components.Skip(enclosing._Components.Length));
	}

	public bool Equals(ScopeName other) => !ReferenceEquals(other, null) && _Components.SequenceEqual(other._Components);

	public override bool Equals(object obj) => Equals(obj as ScopeName);

	public override int GetHashCode()
	{
		int hash = 17;
		foreach (var c in _Components)
			hash = hash * 31 + c.GetHashCode();
		return hash;
	}

	public static bool operator ==(ScopeName left, ScopeName right) => ReferenceEquals(left, null) ? ReferenceEquals(right, null) : left.Equals(right);

	public static bool operator !=(ScopeName left, ScopeName right) => !(left == right);

	public override string ToString() => string.Join("::", _Components);

	/// <summary>
	/// The name in the form asked for: Unique gives every component with its template and
	/// function arguments (what tells overloads apart); Short the innermost name without
	/// arguments; Last the innermost component as it is; otherwise the qualified name, whose
	/// innermost part loses its parameter list.
	/// </summary>
	public string Format(ContextInfo form)
	{
		if ((form & ContextInfo.Unique) != 0)
			return ToString();
		if ((form & ContextInfo.Short) != 0)
			return StripArguments(Name, true);
		if ((form & ContextInfo.Last) != 0)
			return Name;
		var parts = _Components.ToArray();
		parts[parts.Length - 1] = StripArguments(parts[parts.Length - 1], false);
		return string.Join("::", parts);
	}

	/// <summary>
	/// A qualified name (e.g. "ns::Class::Method(int)") in the form asked for, as Format gives it;
	/// an empty name is returned as it is.
	/// </summary>
	public static string Split(string qualifiedName, ContextInfo form) => Parse(qualifiedName)?.Format(form) ?? qualifiedName;

	/// <summary>The component up to its parameter list (and, with templates set, its template arguments).</summary>
	static string StripArguments(string component, bool templates)
	{
		int end = component.IndexOf('(');
		if (templates)
		{
			int angle = component.IndexOf('<');
			// "operator<" and "operator<<" keep their angle brackets.
			if (angle > 0 && !component.StartsWith("operator", StringComparison.Ordinal) && (end < 0 || angle < end))
				end = angle;
		}
		return (end > 0 ? component.Substring(0, end) : component).Trim();
	}

	/// <summary>
	/// A file path in the one form paths are compared in: forward slashes become backslashes and
	/// runs of separators collapse (a leading "\\" of a network path stays); a rooted path has its
	/// "." and ".." parts resolved. URI-style paths ("scheme://...") are returned unchanged. With
	/// Short or Last, only the last part (the file name) is kept, as Format keeps the innermost name.
	/// </summary>
	public static string Normalize(string path, ContextInfo form)
	{
		if (string.IsNullOrEmpty(path) || path.Contains("://"))
			return path;
		string result = path.Replace('/', '\\');
		bool unc = result.StartsWith("\\\\", StringComparison.Ordinal);
		var sb = new StringBuilder(result.Length);
		for (int i = 0; i < result.Length; i++)
		{
			if (result[i] == '\\' && sb.Length > 0 && sb[sb.Length - 1] == '\\' && !(unc && i == 1))
				continue;
			sb.Append(result[i]);
		}
		result = sb.ToString();
		if (System.IO.Path.IsPathRooted(result))
		{
			try { result = System.IO.Path.GetFullPath(result); }
			catch (ArgumentException) { }
			catch (NotSupportedException) { }
			catch (System.IO.PathTooLongException) { }
		}
		if ((form & (ContextInfo.Short | ContextInfo.Last)) != 0)
		{
			int slash = result.TrimEnd('\\').LastIndexOf('\\');
			if (slash >= 0)
				result = result.Substring(slash + 1);
		}
		return result;
	}

	/// <summary>
	/// Text made fit to stand between double quotes: backslashes and quotes are escaped; with
	/// SingleLine, line breaks, tabs and other control characters too.
	/// </summary>
	public static string Escape(string text, ContextInfo form)
	{
		if (string.IsNullOrEmpty(text))
			return text ?? "";
		var result = new StringBuilder(text.Length);
		foreach (char c in text)
		{
			if (c == '\\' || c == '"')
				result.Append('\\').Append(c);
			else if ((form & ContextInfo.SingleLine) != 0 && c == '\n')
				result.Append("\\n");
			else if ((form & ContextInfo.SingleLine) != 0 && c == '\r')
				result.Append("\\r");
			else if ((form & ContextInfo.SingleLine) != 0 && c == '\t')
				result.Append("\\t");
			else if ((form & ContextInfo.SingleLine) != 0 && char.IsControl(c))
				result.Append("\\x").Append(((int)c).ToString("x2"));
			else
				result.Append(c);
		}
		return result.ToString();
	}
}
