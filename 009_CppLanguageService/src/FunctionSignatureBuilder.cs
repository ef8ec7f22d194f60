/*
 * Builds C++ function declarations and definitions as code snippets made of text and placeholder
 * segments, laid out according to the language service's formatting and refactoring settings. In
 * BuildSignature, each argument type goes through SelectType and FormatType. It then emits any
 * leading declarations, the specifier, return type, name and argument list, and for definitions
 * adds initializers from a SignatureTemplate and an empty body. GenerateParameterNames supplies
 * unique names when no template is given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CppLanguageService;
using CppEngine.Statements;
using CodeLine = CodeSnippet.CodeLine;
using CodeSegment = CodeSnippet.CodeSegment;
using TextSegment = CodeSnippet.TextSegment;
using PlaceholderSegment = CodeSnippet.PlaceholderSegment;

internal class FunctionSignatureBuilder
{
	private string m_FunctionName;
	private CppLanguageServiceObject LanguageService;
	public bool IsEnabled = true;

	public FunctionSignatureBuilder(string functionName, CppLanguageServiceObject languageService)
	{
		m_FunctionName = functionName;
		LanguageService = languageService;
	}

	/// <summary>
	/// Flag bits select the specifiers: Force adds a trailing const, Refresh adds static, and
	/// Reparse adds virtual, with static taking precedence over virtual. With a template, names
	/// come from ParameterExpressions and are written as plain text; otherwise they are generated
	/// and become placeholders. arguments must not be null, because it is read before any check.
	/// </summary>
	public CodeSnippet BuildSignature(ReloadOptions flags, string[] returnTypes, CodeModel2.FunctionArgument[] arguments, bool isDefinition, string indent, string prefix, SignatureTemplate template = null)
	{
		bool isConst = (flags & ReloadOptions.Force) != 0;
		bool isVirtual = (flags & ReloadOptions.Reparse) != 0;
		bool isStatic = (flags & ReloadOptions.Refresh) != 0;
		List<CodeLine> lines = new List<CodeLine>();
		string[] argTypes = arguments.Select(arg => FormatArgumentType(arg)).ToArray();
		CodeLine line = new CodeLine(0);

		// Each leading argument becomes its own "prefix type name;" line, and a blank line
		// separates these from the signature.
		if (template != null && template.LeadingArguments != null)
		{
			foreach (SignatureTemplate.ArgumentReference arg in template.LeadingArguments)
			{
				if (!string.IsNullOrEmpty(prefix))
					line.Segments.Add(new TextSegment(prefix));
				line.Segments.Add(new TextSegment(argTypes[arg.ParameterIndex]));
				line.Segments.Add(new PlaceholderSegment(arg.Name));
				line.Segments.Add(new TextSegment(";"));
				lines.Add(line);
				line = new CodeLine(0);
			}
			lines.Add(line);
			line = new CodeLine(0);
		}

		if (!string.IsNullOrEmpty(prefix))
			line.Segments.Add(new TextSegment(prefix));

		if (isStatic)
			line.Segments.Add(new TextSegment("static "));
		else if (isVirtual)
			line.Segments.Add(new TextSegment("virtual "));

		if (returnTypes != null)
		{
			string returnType = FormatType(SelectType(returnTypes, false), false);
			line.Segments.Add(new TextSegment(returnType));
		}

		line.Segments.Add(new TextSegment(m_FunctionName + "("));

		string[] argNames;
		if (template != null && template.ParameterExpressions != null)
			argNames = template.ParameterExpressions;
		else
			argNames = GenerateParameterNames(arguments);

		// width is the length of the signature text up to the opening parenthesis, excluding the
		// prefix. For example, "int " plus "foo(" gives 8, so with parenthesis-based indentation,
		// wrapped arguments line up under the first one.
		int width = 0;
		foreach (CodeSegment segment in line.Segments)
			width += segment.Text.Length;
		if (!string.IsNullOrEmpty(prefix))
			width -= prefix.Length;

		string continuationIndent = LanguageService.Settings.Formatting.Indentation.EnableParenthesisBasedIndentation ? new string(' ', width) : indent;

		for (int i = 0; i < arguments.Length; i++)
		{
			if (i != 0)
			{
				line.Segments.Add(new TextSegment(","));
				// With one argument per line, each comma ends the line and the next line starts
				// with the prefix and the continuation indent.
				if (LanguageService.Settings.Refactoring.OneLinePerArgument)
				{
					lines.Add(line);
					line = new CodeLine(0);
					line.Segments.Add(new TextSegment(prefix + continuationIndent));
				}
				else
					line.Segments.Add(new TextSegment(" "));
			}

			line.Segments.Add(new TextSegment(argTypes[i]));
			if (template != null)
				line.Segments.Add(new TextSegment(argNames[i]));
			else
				line.Segments.Add(new PlaceholderSegment(argNames[i]));
		}

		line.Segments.Add(new TextSegment(")"));
		if (isConst)
			line.Segments.Add(new TextSegment(" const"));

		if (isDefinition)
		{
			if (template != null)
			{
				// StartLinesWithCommas moves each ":" or "," from the end of the previous line to
				// the start of the initializer's own line.
				bool separatorFirst = LanguageService.Settings.Formatting.NewLines.MemberInitializers == StatementFormattingSettings.MemberInitializerLayout.StartLinesWithCommas;
				bool first = true;

				if (template.MemberInitializers != null)
				{
					foreach (SignatureTemplate.MemberInitializer initializer in template.MemberInitializers)
					{
						string separator = first ? ":" : ",";
						if (!separatorFirst)
							line.Segments.Add(new TextSegment(separator));
						lines.Add(line);
						line = new CodeLine(0);
						line.Segments.Add(new TextSegment(prefix + indent + (separatorFirst ? separator + " " : "") + initializer.MemberName + "("));
						first = false;

						bool firstArg = true;
						foreach (SignatureTemplate.ArgumentReference arg in initializer.Arguments)
						{
							if (firstArg)
								firstArg = false;
							else
								line.Segments.Add(new TextSegment(", "));

							if (arg.ParameterIndex < 0)
								line.Segments.Add(new PlaceholderSegment("/*TODO: " + arg.Name + "*/"));
							else
								line.Segments.Add(new PlaceholderSegment(argNames[arg.ParameterIndex]));
						}
						line.Segments.Add(new TextSegment(")"));
					}
				}

				// Base initializers follow the member initializers, then one initializer per
				// leading argument, all continuing the same ":" then "," sequence. argNames must
				// cover every ParameterIndex used here.
				IEnumerable<SignatureTemplate.ArgumentReference> initializedArguments = new SignatureTemplate.ArgumentReference[][] { template.BaseInitializers, template.LeadingArguments }
					.Where(group => group != null)
					.SelectMany(group => group);

				foreach (SignatureTemplate.ArgumentReference arg in initializedArguments)
				{
					string separator = first ? ":" : ",";
					if (!separatorFirst)
						line.Segments.Add(new TextSegment(separator));
					lines.Add(line);
					first = false;
					line = new CodeLine(0);
					line.Segments.Add(new TextSegment(prefix + indent + (separatorFirst ? separator + " " : "") + arg.Name + "("));
					line.Segments.Add(new PlaceholderSegment(argNames[arg.ParameterIndex]));
					line.Segments.Add(new TextSegment(")"));
				}
			}

			// Remove keeps the opening brace on the signature line. Otherwise the brace gets its
			// own line, built the same way as the closing brace.
			if (LanguageService.Settings.Formatting.NewLines.Functions == StatementFormattingSettings.NewLineMode.Remove)
				line.Segments.Add(new TextSegment(" {"));
			else
			{
				lines.Add(line);
				line = new CodeLine(0, new string[] { "-" + prefix + "{" });
			}

			lines.Add(line);
			line = new CodeLine(0, new string[] { "-" + prefix + "}" });
		}
		else
			line.Segments.Add(new TextSegment(";"));

		lines.Add(line);
		return new CodeSnippet(lines.ToArray());
	}

	/// <summary>
	/// Empty names become "arg" plus the 1-based position, and duplicates get a numeric suffix. For
	/// example, names "x", "" and "x" give "x", "arg2" and "x2".
	/// </summary>
	public string[] GenerateParameterNames(CodeModel2.FunctionArgument[] arguments)
	{
		if (arguments == null)
			return new string[0];

		Dictionary<string, bool> usedNames = new Dictionary<string, bool>();
		string[] names = new string[arguments.Length];
		for (int i = 0; i < arguments.Length; i++)
		{
			string name = arguments[i].Name;
			if (string.IsNullOrEmpty(name))
				name = "arg" + (i + 1).ToString();

			string baseName = name;
			int suffix = 2;
			// Suffixes start at 2 and count up until a free name is found, so a third "x" after
			// "x" and "x2" becomes "x3".
			while (usedNames.ContainsKey(name))
				name = baseName + (suffix++).ToString();

			usedNames[name] = true;
			names[i] = name;
		}
		return names;
	}

	/// <summary>
	/// Types with a "signed" or "unsigned" prefix, or matching the fixed keyword list, count as
	/// built-in. Non-built-in arguments that are not already references, pointers or arrays get
	/// "&amp;" or "const ...&amp;" depending on ArgMode.
	/// </summary>
	private string FormatType(string type, bool isArgument)
	{
		bool isBuiltIn;
		if (type.StartsWith("unsigned ") || type.StartsWith("signed "))
			isBuiltIn = true;
		else
		{
			switch (type)
			{
				case "unsigned":
				case "signed":
				case "int":
				case "long":
				case "char":
				case "float":
				case "double":
				case "long double":
				case "wchar_t":
				case "void":
					isBuiltIn = true;
					break;
				default:
					isBuiltIn = false;
					break;
			}
		}

		if (isArgument && !isBuiltIn && !type.EndsWith("&") && !type.EndsWith("*") && !type.EndsWith("]"))
		{
			CppLanguageServiceSettings.ArgumentMode mode = LanguageService.Settings.Refactoring.ArgMode;
			if (mode == CppLanguageServiceSettings.ArgumentMode.ByReference)
				type += "&";
			else if (mode == CppLanguageServiceSettings.ArgumentMode.ByConstReference)
			{
				if (!type.StartsWith("const "))
					type = "const " + type;
				type += "&";
			}
		}

		// Splits off the trailing run of '&' and '*' so the pointer-spacing settings can be
		// applied around it. For example, "const std::string&" with only BeforePointerSign on
		// becomes "const std::string &". A type with no such suffix just gets a trailing space, so
		// "int" becomes "int ".
		int suffixStart = 0;
		for (int i = type.Length - 1; i >= 0; i--)
		{
			if (type[i] != '&' && type[i] != '*')
			{
				suffixStart = i + 1;
				break;
			}
		}

		if (suffixStart >= type.Length)
			return type + " ";

		string result = type.Substring(0, suffixStart).TrimEnd();
		string suffix = type.Substring(suffixStart);
		if (LanguageService.Settings.Formatting.Spacing.BeforePointerSign)
			result += " ";
		result += suffix;
		if (LanguageService.Settings.Formatting.Spacing.AfterPointerSign)
			result += " ";
		return result;
	}

	/// <summary>
	/// Each candidate starts with a tag character that is removed from the result. No candidates
	/// gives "void *" for arguments and "void" otherwise, and a single candidate is used directly.
	/// Resolved takes the first candidate tagged '1' or '3', and AsWritten the first tagged '0' or
	/// '2'. Otherwise the longest candidate wins; for example, "0size_t &amp;" yields "size_t".
	/// </summary>
	private string SelectType(string[] candidates, bool isArgument)
	{
		if (candidates == null || candidates.Length == 0)
			return isArgument ? "void *" : "void";

		if (candidates.Length == 1)
			return candidates[0].Substring(1).TrimEnd('&', ' ');

		CppLanguageServiceSettings.TypeSelectionPolicy policy = LanguageService.Settings.Refactoring.TypePolicy;
		if (policy == CppLanguageServiceSettings.TypeSelectionPolicy.Resolved)
		{
			foreach (string candidate in candidates)
			{
				if (candidate.Length > 1 && (candidate[0] == '1' || candidate[0] == '3'))
					return candidate.Substring(1).TrimEnd('&', ' ');
			}
		}
		else if (policy == CppLanguageServiceSettings.TypeSelectionPolicy.AsWritten)
		{
			foreach (string candidate in candidates)
			{
				if (candidate.Length > 1 && (candidate[0] == '0' || candidate[0] == '2'))
					return candidate.Substring(1).TrimEnd('&', ' ');
			}
		}

		return candidates
			.Where(candidate => candidate != null && candidate.Length > 1)
			.OrderBy(candidate => -candidate.TrimEnd('&', ' ').Length)
			.FirstOrDefault()
			.TrimEnd('&', ' ')
			.Substring(1);
	}

	/// <summary>
	/// Produces one line from the prefix, the formatted return type, and the name followed by ";",
	/// with no arguments.
	/// </summary>
	internal CodeSnippet BuildObjCMethod(string[] returnTypes, string prefix)
	{
		string returnType = FormatType(SelectType(returnTypes, false), false);
		CodeLine line = new CodeLine(0, new string[] { "-" + prefix, "+" + returnType, "-" + m_FunctionName + ";" });
		return new CodeSnippet(new CodeLine[] { line });
	}

	private string FormatArgumentType(CodeModel2.FunctionArgument argument)
	{
		return FormatType(SelectType(argument.Types, true), true);
	}

	/// <summary>
	/// Holds the optional extras for BuildSignature: member and base initializers, explicit
	/// parameter expressions, and leading arguments that are declared before the signature and
	/// initialized after the member initializers. Each ParameterIndex points into the arguments
	/// array.
	/// </summary>
	public class SignatureTemplate
	{
		public MemberInitializer[] MemberInitializers;
		public string[] ParameterExpressions;
		public ArgumentReference[] BaseInitializers;
		public ArgumentReference[] LeadingArguments;

		public struct ArgumentReference
		{
			public string Name;
			public int ParameterIndex;
		}

		public struct MemberInitializer
		{
			public string MemberName;
			public ArgumentReference[] Arguments;
		}
	}
}
