/*
 * Builds C++ declaration and definition text as CodeBlock lines for the method name given at
 * construction, following the engine's formatting and refactoring settings. BuildDeclaration
 * writes any forwarded-argument declarations and then the signature. Parameter types pass through
 * ResolveTypeName and then CleanupTypeName, and names come from SignatureInfo or
 * GenerateArgumentNames. The declaration ends with ";", or, for a definition, with an initializer
 * list and braces. Type candidates arrive as string arrays whose entries carry a one-character
 * prefix that ResolveTypeName selects by and strips.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalleRio;
using CppEngine.Statements;
using CppLanguageService;

class SignatureFormatter2
{
	string m_methodName;
	CppLanguageEngine m_Language;
	public bool IsEnabled = true;

	public SignatureFormatter2(string methodName, CppLanguageEngine language)
	{
		m_methodName = methodName;
		m_Language = language;
	}

	public CodeBlock BuildDeclaration(MethodFlags methodFlags, string[] manuallySelectedReturn, StubSignature.Member[] methodParams, bool addDefinition, string extraIndent, string indent, SignatureInfo info = null)
	{
		bool isConst = (methodFlags & MethodFlags.Const) != 0;
		bool isVirtual = (methodFlags & MethodFlags.Virtual) != 0;
		bool isStatic = (methodFlags & MethodFlags.Static) != 0;

		List<CodeBlock.CodeLine> layout = new List<CodeBlock.CodeLine>();
		// Types are resolved once; forwarded declarations and the parameter list both index this
		// array.
		string[] argumentTypes = methodParams.Select(GetDefaultParameterTypeSpec).ToArray();

		var currLine = new CodeBlock.CodeLine(0);

		// Each forwarded argument becomes a "type name;" line, and an empty line follows before
		// the signature.
		if (info != null && info.ForwardedArguments != null)
		{
			foreach (var arg in info.ForwardedArguments)
			{
				if (!string.IsNullOrEmpty(indent))
					currLine.Elements.Add(new CodeBlock.TextFragment(indent));
				currLine.Elements.Add(new CodeBlock.TextFragment(argumentTypes[arg.Index]));
				currLine.Elements.Add(new CodeBlock.ValueFragment(arg.Text));
				currLine.Elements.Add(new CodeBlock.TextFragment(";"));
				layout.Add(currLine);
				currLine = new CodeBlock.CodeLine(0);
			}

			layout.Add(currLine);
			currLine = new CodeBlock.CodeLine(0);
		}

		if (!string.IsNullOrEmpty(indent))
			currLine.Elements.Add(new CodeBlock.TextFragment(indent));

		// static takes precedence over virtual; no return type is written when
		// manuallySelectedReturn is null.
		if (isStatic)
			currLine.Elements.Add(new CodeBlock.TextFragment("static "));
		else if (isVirtual)
			currLine.Elements.Add(new CodeBlock.TextFragment("virtual "));
		if (manuallySelectedReturn != null)
		{
			string returnTypeName = CleanupTypeName(ResolveTypeName(manuallySelectedReturn, false), false);
			currLine.Elements.Add(new CodeBlock.TextFragment(returnTypeName));
		}
		currLine.Elements.Add(new CodeBlock.TextFragment(m_methodName + "("));

		string[] outputNames = null;

		if (info != null && info.ParameterNames != null)
			outputNames = info.ParameterNames;
		else
			outputNames = GenerateArgumentNames(methodParams);

		// This is the signature width up to the opening parenthesis, excluding indent. For "static
		// " + "int " + "foo(" it is 15, so parenthesis-based indentation starts wrapped arguments
		// 15 spaces past indent.
		int totalLen = 0;
		foreach (var e in currLine.Elements)
			totalLen += e.Text.Length;

		if (!string.IsNullOrEmpty(indent))
			totalLen -= indent.Length;

		string indentAtUsualLocation = m_Language.Settings.Formatting.Indentation.EnableParenthesisBasedIndentation ? new string(' ', totalLen) : extraIndent;

		for (int i = 0; i < methodParams.Length; i++)
		{
			if (i != 0)
			{
				currLine.Elements.Add(new CodeBlock.TextFragment(","));

				if (m_Language.Settings.Refactoring.OneLinePerArgument)
				{
					layout.Add(currLine);

					currLine = new CodeBlock.CodeLine(0);
					currLine.Elements.Add(new CodeBlock.TextFragment(indent + indentAtUsualLocation));
				}
				else
					currLine.Elements.Add(new CodeBlock.TextFragment(" "));
			}

			currLine.Elements.Add(new CodeBlock.TextFragment(argumentTypes[i]));
			// Without SignatureInfo, names are added as ValueFragment; otherwise they go in as
			// plain text, even if they were generated.
			if (info != null)
				currLine.Elements.Add(new CodeBlock.TextFragment(outputNames[i]));
			else
				currLine.Elements.Add(new CodeBlock.ValueFragment(outputNames[i]));
		}

		currLine.Elements.Add(new CodeBlock.TextFragment(")"));
		if (isConst)
			currLine.Elements.Add(new CodeBlock.TextFragment(" const"));

		if (addDefinition)
		{
			if (info != null)
			{
				// The first initializer gets ":" and later ones get ",". In trailing layout the
				// mark ends the previous line ("Foo(int a) :" then "Base(a)"); with LeadingComma
				// it opens the new line (": Base(a)").
				bool leadingComma = m_Language.Settings.Formatting.NewLines.MemberInitializers == StatementFormattingSettings.MemberInitializerLayout.LeadingComma;
				bool first = true;

				if (info.Initializers != null)
				{
					foreach (var baseCtor in info.Initializers)
					{
						string comma = first ? ":" : ",";
						if (!leadingComma)
							currLine.Elements.Add(new CodeBlock.TextFragment(comma));
						layout.Add(currLine);
						currLine = new CodeBlock.CodeLine(0);

						currLine.Elements.Add(new CodeBlock.TextFragment(indent + extraIndent + (leadingComma ? comma + " " : "") + baseCtor.Callee + "("));
						first = false;

						bool first2 = true;
						foreach (var param in baseCtor.Arguments)
						{
							if (first2)
								first2 = false;
							else
								currLine.Elements.Add(new CodeBlock.TextFragment(", "));

							if (param.Index < 0)
								currLine.Elements.Add(new CodeBlock.ValueFragment("/*TODO: " + param.Text + "*/"));
							else
								currLine.Elements.Add(new CodeBlock.ValueFragment(outputNames[param.Index]));
						}
						currLine.Elements.Add(new CodeBlock.TextFragment(")"));
					}
				}

				// Delegations and then forwarded arguments each become "Text(name)", continuing
				// the same colon/comma sequence.
				foreach (var ctor in info.Delegations.Concat(info.ForwardedArguments))
				{
					string comma = first ? ":" : ",";
					if (!leadingComma)
						currLine.Elements.Add(new CodeBlock.TextFragment(comma));
					layout.Add(currLine);
					first = false;
					currLine = new CodeBlock.CodeLine(0);
					currLine.Elements.Add(new CodeBlock.TextFragment(indent + extraIndent + (leadingComma ? comma + " " : "") + ctor.Text + "("));
					currLine.Elements.Add(new CodeBlock.ValueFragment(outputNames[ctor.Index]));
					currLine.Elements.Add(new CodeBlock.TextFragment(")"));
				}
			}

			// With Never the opening brace stays on the signature line. The closing brace is the
			// line added after this branch, while a plain declaration ends with ";".
			if (m_Language.Settings.Formatting.NewLines.Functions == StatementFormattingSettings.NewLineMode.Never)
				currLine.Elements.Add(new CodeBlock.TextFragment(" {"));
			else
			{
				layout.Add(currLine);
				currLine = new CodeBlock.CodeLine(0, new string[] { "-" + indent + "{" });
			}

			layout.Add(currLine);

			currLine = new CodeBlock.CodeLine(0, new string[] { "-" + indent + "}" });
		}
		else
			currLine.Elements.Add(new CodeBlock.TextFragment(";"));

		layout.Add(currLine);
		return new CodeBlock(layout.ToArray());
	}

	/// <summary>
	/// Missing names become "arg" plus the 1-based position, and repeats get a counter from 2:
	/// {"x", "x", "", "x"} gives "x", "x2", "arg3", "x3".
	/// </summary>
	public string[] GenerateArgumentNames(StubSignature.Member[] resolvedTypes)
	{
		if (resolvedTypes == null)
			return new string[0];

		Dictionary<string, bool> usedNames = new Dictionary<string, bool>();
		var ret = new string[resolvedTypes.Length];

		for (int i = 0; i < resolvedTypes.Length; i++)
		{
			string name = resolvedTypes[i].Name;
			if (string.IsNullOrEmpty(name))
				name = "arg" + (i + 1);

			string baseName = name;
			int index = 2;
			while (usedNames.ContainsKey(name))
				name = baseName + (index++);

			usedNames[name] = true;
			ret[i] = name;
		}

		return ret;
	}

	//typeName should not have leading qualifiers '0', '1', etc
	private string CleanupTypeName(string typeName, bool addArgumentSuffixes)
	{
		bool specialName;
		
		// Built-in scalars and types already ending in &, * or ] get no suffix from ArgMode, which
		// may append "&" or produce "const T&".
		if (typeName.StartsWith("unsigned ") || typeName.StartsWith("signed "))
			specialName = true;
		else
		{
			//Most built-in types are passed by value
			switch (typeName)
			{
				case "void":
				case "unsigned":
				case "signed":
				case "int":
				case "long":
				case "char":
				case "float":
				case "double":
				case "long double":
				case "wchar_t":
					specialName = true;
					break;

				default:
					specialName = false;
				break;
			}
		}

		if (addArgumentSuffixes && !specialName &&
			!typeName.EndsWith("&") && !typeName.EndsWith("*") && !typeName.EndsWith("]"))	//Array types
		{
			switch (m_Language.Settings.Refactoring.ArgMode)
			{
				case CppLanguageServiceSettings.ArgumentMode.ByReference:
					typeName += "&";
					break;

				case CppLanguageServiceSettings.ArgumentMode.ByConstReference:
					if (!typeName.StartsWith("const "))
						typeName = "const " + typeName;
					typeName += "&";
				break;
			}
		}

		//Find rightmost non-pointer character
		int firstNonPointerChar = 0;
		// Trailing pointer signs are split off and spaced per settings: "const Foo&" gives "const
		// Foo" and "&", which becomes "const Foo & " with both options on. A type with no sign
		// just gets a space, as in "int ".
		for (int i = typeName.Length - 1; i >= 0; i--)
			if (typeName[i] != '&' && typeName[i] != '*' && typeName[i] != '*')
			{
				firstNonPointerChar = i + 1;
				break;
			}

		if (firstNonPointerChar >= typeName.Length)
			return typeName + " ";

		string pre = typeName.Substring(0, firstNonPointerChar).TrimEnd();
		string post = typeName.Substring(firstNonPointerChar);

		if (m_Language.Settings.Formatting.Spacing.BeforePointerSign)
			pre += " ";
		pre += post;

		if (m_Language.Settings.Formatting.Spacing.AfterPointerSign)
			pre += " ";

		return pre;
	}

	/// <summary>
	/// A single candidate is used whatever its prefix. For several, AsWritten takes the first
	/// prefixed '1' or '3' and Resolved the first prefixed '0' or '2': {"0int", "1MyInt&amp;"}
	/// gives "MyInt" or "int". Trailing &amp; and spaces are dropped.
	/// </summary>
	string ResolveTypeName(string[] typeNames, bool forParameter)
	{
		if (typeNames == null || typeNames.Length == 0)
		{
			if (!forParameter)
				return "void";
			return "void *";
		}

		if (typeNames.Length == 1)
			return typeNames[0].Substring(1).TrimEnd(new char[] { '&', ' ' });

		switch (m_Language.Settings.Refactoring.TypePolicy)
		{
			case CppLanguageServiceSettings.TypeSelectionPolicy.AsWritten:
				foreach (var name in typeNames)
					if (name.Length > 1 && (name[0] == '1' || name[0] == '3'))
						return name.Substring(1).TrimEnd(new char[] { '&', ' ' });
				break;

			case CppLanguageServiceSettings.TypeSelectionPolicy.Resolved:
				foreach (var name in typeNames)
					if (name.Length > 1 && (name[0] == '0' || name[0] == '2'))
						return name.Substring(1).TrimEnd(new char[] { '&', ' ' });
				break;
		}

		// Otherwise the shortest candidate wins; if no entry is longer than one character, First
		// throws.
		return typeNames.Where(s => s != null && s.Length > 1).OrderBy(s => s.TrimEnd(new char[] { '&', ' ' }).Length).First().TrimEnd(new char[] { '&', ' ' }).Substring(1);
	}

	internal CodeBlock BuildMethodSignature(string[] returnTypes, string indent)
	{
		string returnType = CleanupTypeName(ResolveTypeName(returnTypes, false), false);

		// One line built from indent, the cleaned-up return type and the method name followed by
		// ";".
		var line = new CodeBlock.CodeLine(0, new string[] { "-" + indent, "+" + returnType, "-" + m_methodName + ";" });
		return new CodeBlock(new CodeBlock.CodeLine[] { 
			line
		});
	}

	private string GetDefaultParameterTypeSpec(StubSignature.Member parameter)
	{
		return CleanupTypeName(ResolveTypeName(parameter.Types, true), true);
	}

	/// <summary>
	/// Each ArgumentReference.Index selects a parameter and its output name; Text is the entity
	/// name written before it, or the kept argument text when Index is negative.
	/// </summary>
	public class SignatureInfo
	{
		public MemberInitializer[] Initializers;
		public string[] ParameterNames;
		public ArgumentReference[] Delegations;
		public ArgumentReference[] ForwardedArguments;

		public struct MemberInitializer
		{
			public string Callee;
			public ArgumentReference[] Arguments;
		}

		public struct ArgumentReference
		{
			public string Text;
			public int Index;
		}
	}
}
