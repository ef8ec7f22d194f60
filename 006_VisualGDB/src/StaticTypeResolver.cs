using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using VisualGDBExpressions;

/// <summary>
/// Shows debugged values the way .natvis files describe their types: the visualizer of the
/// value's type (template arguments matched by "*") gives the summary text (DisplayString, with
/// {expressions} filled in) and the children (Item, ArrayItems, IndexListItems, LinkedListItems,
/// ExpandedItem). Expressions of a visualizer are written against the value itself, so member
/// names in them are taken as members of the value and "this" as its address. Values with no
/// visualizer are left to the other processors (TryVisualize returns null).
/// </summary>
public class StaticTypeResolver
{
	const string NatvisNamespace = "http://schemas.microsoft.com/vstudio/debugger/natvis/2010";
	const int MaxChildren = 1000;

	static readonly HashSet<string> Keywords = new HashSet<string>
	{
		"this", "sizeof", "true", "false", "nullptr", "NULL", "const", "unsigned", "signed", "char", "short", "int", "long",
		"float", "double", "bool", "void", "struct", "class", "union", "enum", "static_cast", "reinterpret_cast",
		"const_cast", "dynamic_cast", "wchar_t", "char16_t", "char32_t",
	};

	readonly List<Visualizer> _Visualizers = new List<Visualizer>();
	readonly List<string> _LoadErrors = new List<string>();

	/// <summary>
	/// Loads the visualizers of the given .natvis files, and of the .natvis files in the given
	/// directories and their subdirectories. A file that cannot be read is skipped (see
	/// LoadErrors).
	/// </summary>
	public StaticTypeResolver(string[] paths)
	{
		foreach (var path in paths ?? new string[0])
		{
			if (string.IsNullOrEmpty(path))
				continue;
			IEnumerable<string> files;
			if (Directory.Exists(path))
				files = Directory.GetFiles(path, "*.natvis", SearchOption.AllDirectories);
			else if (File.Exists(path))
				files = new[] { path };
			else
				continue;

			foreach (var file in files)
			{
				try
				{
					Load(file);
				}
				catch (Exception ex)
				{
					_LoadErrors.Add(file + ": " + ex.Message);
				}
			}
		}

		// Higher priorities are tried first; among equals, files loaded earlier win.
		_Visualizers.Sort((a, b) => b.Priority.CompareTo(a.Priority));
	}

	/// <summary>The files that could not be read, with the reason.</summary>
	public IReadOnlyList<string> LoadErrors => _LoadErrors;

	void Load(string file)
	{
		var doc = new XmlDocument { XmlResolver = null };
		doc.Load(file);
		var ns = new XmlNamespaceManager(doc.NameTable);
		ns.AddNamespace("n", NatvisNamespace);

		foreach (XmlElement type in doc.SelectNodes("/n:AutoVisualizer/n:Type", ns))
		{
			var visualizer = new Visualizer(type, ns);
			_Visualizers.Add(visualizer);
		}
	}

	/// <summary>
	/// The value shown by the visualizer of its type; null when no visualizer matches. When one
	/// matches but its summary cannot be worked out, the result is null and error says why.
	/// </summary>
	public IExpression TryVisualize(string type, IExpression expression, IExpressionEvaluator evaluator, out string error)
	{
		error = null;
		if (expression == null || string.IsNullOrEmpty(type))
			return null;

		string normalized = NormalizeType(type);
		var visualizer = _Visualizers.FirstOrDefault(v => v.Matches(normalized));
		if (visualizer == null)
			return null;

		string fullName = expression.FullNameForEvaluator ?? expression.TryGetFullName();
		if (string.IsNullOrEmpty(fullName))
		{
			error = "cannot evaluate the members of " + expression.ShortName;
			return null;
		}

		var context = new EvaluationContext(fullName, type, evaluator);
		try
		{
			string display = visualizer.GetDisplayString(context);
			return new VisualizedExpression(expression, context, visualizer, display);
		}
		catch (Exception ex)
		{
			error = ex.Message;
			return null;
		}
	}

	/// <summary>
	/// Drops qualifiers and struct/class keywords and the spaces a debugger puts in template
	/// argument lists, so type names compare as the .natvis files write them.
	/// </summary>
	static string NormalizeType(string type)
	{
		string result = Regex.Replace(type, @"\b(const|volatile|struct|class|union|enum)\b", "");
		result = Regex.Replace(result, @"\s+", " ").Trim();
		result = Regex.Replace(result, @"\s*([<>,*&])\s*", "$1");
		return result;
	}

	/// <summary>The value of a visualized object, with which its expressions are evaluated.</summary>
	class EvaluationContext
	{
		public readonly string FullName;
		public readonly string Type;
		public readonly IExpressionEvaluator Evaluator;

		public EvaluationContext(string fullName, string type, IExpressionEvaluator evaluator)
		{
			FullName = fullName;
			Type = type;
			Evaluator = evaluator;
		}

		/// <summary>
		/// Rewrites a visualizer expression so the debugger can evaluate it: member names become
		/// members of the object, "this" its address, and a trailing format specifier (",x") is
		/// dropped.
		/// </summary>
		public string Rewrite(string expression)
		{
			expression = StripFormatSpecifier(expression.Trim());
			var result = new StringBuilder();
			int i = 0;
			while (i < expression.Length)
			{
				char c = expression[i];
				if (c == '"' || c == '\'')
				{
					int end = i + 1;
					while (end < expression.Length && expression[end] != c)
						end += expression[end] == '\\' ? 2 : 1;
					end = Math.Min(end + 1, expression.Length);
					result.Append(expression, i, end - i);
					i = end;
					continue;
				}
				if (char.IsLetter(c) || c == '_')
				{
					int end = i;
					while (end < expression.Length && (char.IsLetterOrDigit(expression[end]) || expression[end] == '_'))
						end++;
					string word = expression.Substring(i, end - i);
					string before = result.ToString().TrimEnd();
					string after = expression.Substring(end).TrimStart();
					bool isMemberAccess = before.EndsWith(".") || before.EndsWith("->") || before.EndsWith("::");
					bool isQualifierOrCall = after.StartsWith("::") || after.StartsWith("(") && !Keywords.Contains(word);

					if (word == "this")
						result.Append("(&(" + FullName + "))");
					else if (isMemberAccess || isQualifierOrCall || Keywords.Contains(word))
						result.Append(word);
					else
						result.Append("(" + FullName + ")." + word);
					i = end;
					continue;
				}
				if (char.IsDigit(c))
				{
					int end = i;
					while (end < expression.Length && (char.IsLetterOrDigit(expression[end]) || expression[end] == '.'))
						end++;
					result.Append(expression, i, end - i);
					i = end;
					continue;
				}
				result.Append(c);
				i++;
			}
			return result.ToString();
		}

		static string StripFormatSpecifier(string expression)
		{
			int depth = 0;
			for (int i = expression.Length - 1; i >= 0; i--)
			{
				char c = expression[i];
				if (c == ')' || c == ']' || c == '>')
					depth++;
				else if (c == '(' || c == '[' || c == '<')
					depth--;
				else if (c == ',' && depth == 0)
				{
					string spec = expression.Substring(i + 1).Trim();
					if (Regex.IsMatch(spec, @"^(\[[^\]]*\])?[a-zA-Z!]+$|^\d+$|^\[[^\]]*\]$"))
						return expression.Substring(0, i).Trim();
					break;
				}
			}
			return expression;
		}

		public ExpressionValue Evaluate(string expression)
		{
			string rewritten = Rewrite(expression);
			return Evaluator?.EvaluateExpression(rewritten, Type) ?? throw new Exception("cannot evaluate " + expression);
		}

		public string EvaluateText(string expression) => Evaluate(expression).ToString();

		public long EvaluateInteger(string expression)
		{
			var value = Evaluate(expression);
			if (value is ExpressionValue.Integral integral)
				return (long)integral.Value;
			if (long.TryParse(value.ToString().Trim(), out long parsed))
				return parsed;
			throw new Exception(expression + " is not a number");
		}

		/// <summary>A condition holds when it evaluates to a non-zero number (or to "true").</summary>
		public bool Holds(string condition)
		{
			if (string.IsNullOrEmpty(condition))
				return true;
			try
			{
				var value = Evaluate(condition);
				if (value is ExpressionValue.Integral integral)
					return integral.Value != 0;
				string text = value.ToString().Trim();
				return text == "true" || (long.TryParse(text, out long number) && number != 0);
			}
			catch
			{
				return false;
			}
		}
	}

	/// <summary>One Type element of a .natvis file.</summary>
	class Visualizer
	{
		readonly Regex[] _NamePatterns;
		readonly List<KeyValuePair<string, string>> _DisplayStrings = new List<KeyValuePair<string, string>>();
		readonly List<XmlElement> _ExpandItems = new List<XmlElement>();
		readonly XmlNamespaceManager _Namespaces;
		public readonly int Priority;

		public Visualizer(XmlElement type, XmlNamespaceManager ns)
		{
			_Namespaces = ns;
			var names = new List<string> { type.GetAttribute("Name") };
			foreach (XmlElement alt in type.SelectNodes("n:AlternativeType", ns))
				names.Add(alt.GetAttribute("Name"));
			_NamePatterns = names.Where(n => !string.IsNullOrEmpty(n)).Select(n => new Regex("^" + Regex.Escape(NormalizeType(n)).Replace("\\*", ".*") + "$")).ToArray();

			switch (type.GetAttribute("Priority"))
			{
				case "High": Priority = 2; break;
				case "MediumHigh": Priority = 1; break;
				case "MediumLow": Priority = -1; break;
				case "Low": Priority = -2; break;
				default: Priority = 0; break;
			}

			foreach (XmlElement display in type.SelectNodes("n:DisplayString", ns))
				_DisplayStrings.Add(new KeyValuePair<string, string>(display.GetAttribute("Condition"), display.InnerText));

			if (type.SelectSingleNode("n:Expand", ns) is XmlElement expand)
				_ExpandItems.AddRange(expand.ChildNodes.OfType<XmlElement>());
		}

		public bool Matches(string normalizedType) => _NamePatterns.Any(p => p.IsMatch(normalizedType));

		public bool HasChildren => _ExpandItems.Count > 0;

		/// <summary>
		/// The first DisplayString whose condition holds, with each {expression} replaced by its
		/// value ("{{" and "}}" stand for braces); null when none applies.
		/// </summary>
		public string GetDisplayString(EvaluationContext context)
		{
			foreach (var display in _DisplayStrings)
			{
				if (!context.Holds(display.Key))
					continue;

				var text = new StringBuilder();
				string format = display.Value;
				for (int i = 0; i < format.Length; i++)
				{
					char c = format[i];
					if (c == '{' && i + 1 < format.Length && format[i + 1] == '{' || c == '}' && i + 1 < format.Length && format[i + 1] == '}')
					{
						text.Append(c);
						i++;
					}
					else if (c == '{')
					{
						int end = format.IndexOf('}', i + 1);
						if (end < 0)
							throw new Exception("unterminated {} in the display string of " + context.Type);
						text.Append(context.EvaluateText(format.Substring(i + 1, end - i - 1)));
						i = end;
					}
					else
						text.Append(c);
				}
				return text.ToString();
			}
			return null;
		}

		public IExpression[] GetChildren(EvaluationContext context)
		{
			var children = new List<IExpression>();
			foreach (var item in _ExpandItems)
			{
				if (children.Count >= MaxChildren)
					break;
				if (!context.Holds(item.GetAttribute("Condition")))
					continue;

				switch (item.LocalName)
				{
					case "Item":
						children.Add(new MemberExpression(item.GetAttribute("Name"), context.Rewrite(item.InnerText), context.Evaluator, context.Type));
						break;
					case "ExpandedItem":
						children.Add(new MemberExpression(item.InnerText.Trim(), context.Rewrite(item.InnerText), context.Evaluator, context.Type));
						break;
					case "ArrayItems":
					case "IndexListItems":
						AddIndexedItems(item, context, children);
						break;
					case "LinkedListItems":
						AddLinkedListItems(item, context, children);
						break;
				}
			}
			return children.ToArray();
		}

		string Child(XmlElement element, string name) => (element.SelectSingleNode("n:" + name, _Namespaces) as XmlElement)?.InnerText;

		void AddIndexedItems(XmlElement item, EvaluationContext context, List<IExpression> children)
		{
			long size = context.EvaluateInteger(Child(item, "Size") ?? throw new Exception("ArrayItems without Size"));
			string pointer = Child(item, "ValuePointer");
			string indexed = Child(item, "ValueNode");
			for (long i = 0; i < size && children.Count < MaxChildren; i++)
			{
				string expression = pointer != null
					? "(" + context.Rewrite(pointer) + ")[" + i + "]"
					: context.Rewrite((indexed ?? throw new Exception("IndexListItems without ValueNode")).Replace("$i", i.ToString()));
				children.Add(new MemberExpression("[" + i + "]", expression, context.Evaluator, context.Type));
			}
		}

		void AddLinkedListItems(XmlElement item, EvaluationContext context, List<IExpression> children)
		{
			string head = context.Rewrite(Child(item, "HeadPointer") ?? throw new Exception("LinkedListItems without HeadPointer"));
			string next = Child(item, "NextPointer") ?? throw new Exception("LinkedListItems without NextPointer");
			string value = Child(item, "ValueNode") ?? "*this";
			string sizeExpression = Child(item, "Size");
			long size = sizeExpression != null ? context.EvaluateInteger(sizeExpression) : MaxChildren;

			string node = head;
			for (long i = 0; i < size && children.Count < MaxChildren; i++)
			{
				var address = context.Evaluator?.EvaluateExpression(node, context.Type);
				if (address is ExpressionValue.Integral integral && integral.Value == 0 || address == null)
					break;
				var nodeContext = new EvaluationContext("*(" + node + ")", context.Type, context.Evaluator);
				children.Add(new MemberExpression("[" + i + "]", nodeContext.Rewrite(value), context.Evaluator, context.Type));
				node = "(" + node + ")->" + next;
			}
		}
	}

	/// <summary>An object as its visualizer shows it: the summary text and the visualizer's children.</summary>
	// IExpression is listed again so that the hiding Value and Children take its place.
	class VisualizedExpression : StaticExpressionFilter, IExpression
	{
		readonly EvaluationContext _Context;
		readonly Visualizer _Visualizer;
		readonly string _Display;
		IExpression[] _Children;

		public VisualizedExpression(IExpression original, EvaluationContext context, Visualizer visualizer, string display) : base(original)
		{
			_Context = context;
			_Visualizer = visualizer;
			_Display = display;
		}

		public new ExpressionValue Value => _Display != null ? new ExpressionValue.Custom(_Display) : base.Value;

		public new IExpressionChildProvider Children => _Visualizer.HasChildren ? new LazyChildren(this) : base.Children;

		class LazyChildren : IExpressionChildProvider
		{
			readonly VisualizedExpression _Owner;

			public LazyChildren(VisualizedExpression owner)
			{
				_Owner = owner;
			}

			public IExpression[] GetChildren() => _Owner._Children ?? (_Owner._Children = _Owner._Visualizer.GetChildren(_Owner._Context));
		}
	}

	/// <summary>A child a visualizer names: an expression the debugger evaluates when shown.</summary>
	class MemberExpression : IExpression
	{
		readonly string _Expression;
		readonly IExpressionEvaluator _Evaluator;
		readonly string _EnclosingType;
		ExpressionValue _Value;
		bool _Evaluated;

		public MemberExpression(string name, string expression, IExpressionEvaluator evaluator, string enclosingType)
		{
			ShortName = name;
			_Expression = expression;
			_Evaluator = evaluator;
			_EnclosingType = enclosingType;
		}

		public string ShortName { get; }
		public string Type => "";
		public bool HasRawStringValue => false;
		public string GetRawStringValue(ExpressionValue cachedValue) => null;
		public bool IsArray => false;
		public bool IsPointer => false;
		public bool IsCharacterArray => false;
		public int Size => 0;

		public ExpressionValue Value
		{
			get
			{
				if (!_Evaluated)
				{
					_Evaluated = true;
					_Value = _Evaluator?.EvaluateExpression(_Expression, _EnclosingType) ?? new ExpressionValue.Custom("<cannot evaluate " + _Expression + ">");
				}
				return _Value;
			}
		}

		public AccessType AccessType => AccessType.Public;
		public DataOrCode DataOrCode => DataOrCode.Data;
		public string FullNameForEvaluator => _Expression;
		public string TryGetFullName() => _Expression;

		public bool TrySetValue(string value, out string error)
		{
			error = "values shown by a visualizer cannot be edited";
			return false;
		}

		public IExpressionChildProvider Children => null;
	}
}
