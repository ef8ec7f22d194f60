/*
 * Provides two create-from-usage actions that open dialogs to generate stubs for an unresolved
 * usage: ConstructorStub builds a constructor, optionally first letting the user pick fields for
 * an initializer list, and VariableStub builds a field or variable declaration. Each action wraps
 * the code engine's stub information in a private ICodeExplorerData model, which
 * CreateMethodStubForm queries for scopes, argument entries and generated text. For constructors,
 * the model's Split calls StubTextBuilder.BuildStub. BuildStub cuts the generated text into a
 * declaration ending in ';' and a body whose name gets a class qualifier. It also drops virtual
 * and static keywords and shifts continuation lines so they stay aligned under the opening
 * parenthesis.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using ZalmeZa;
using CppLanguageService;

/// <summary>
/// A constructor called with add_generate_ctor_and_fields true also builds a second instance with
/// isFieldGenerator set and exposes it through Parent. That second instance runs the
/// field-selection dialog before the stub dialog.
/// </summary>
internal class ConstructorStub : CreateFromUsageAction
{
	/// <summary>
	/// Menu text returned by ToString. The nested instance's object initializer overwrites the text
	/// its own constructor set.
	/// </summary>
	string localizedString;
	/// <summary>
	/// Holds the "constructor and fields" variant. It is null inside that variant itself, because
	/// the variant is built with add_generate_ctor_and_fields false.
	/// </summary>
	ConstructorStub create_ctor_and_fields;
	bool isFieldGenerator;

	public ConstructorStub(UsageInfo name, ActionContext selection, bool add_generate_ctor_and_fields = true)
		: base(name, selection)
	{
		localizedString = string.Format("Create constructor stub for '{0}'", name.Name);
		// Passing false to the nested constructor stops the recursion. The object initializer runs
		// after that constructor, so its label replaces the one the constructor wrote.
		if (add_generate_ctor_and_fields)
			create_ctor_and_fields = new ConstructorStub(name, selection, false)
			{
				isFieldGenerator = true,
				localizedString = string.Format("Create constructor and fields for '{0}'", name.Name),
			};
	}

	public override string ToString()
	{
		return localizedString;
	}

	/// <summary>
	/// Parent reports the fields variant of this action, and null when this is the fields variant.
	/// </summary>
	public override IHierarchyNode Parent { get { return create_ctor_and_fields; } }

	protected override bool ApplyEdit(SourceInsights insights, SourceCoordinates tokenBeginning, UsageLocation context)
	{
		// Asks the engine for the class being constructed, using the offset where the call's
		// arguments end. An empty qualified scope name means the class was not resolved, so the
		// edit throws instead of opening any dialog.
		ClassSymbol node = ServiceLocator.Session.CodeEngine.GetFunctionStubSource(ServiceLocator.Session.MasterTU, ServiceLocator.Session.FilePath, context.ArgumentsEndOffset);
		if (string.IsNullOrEmpty(node.Scope.QualifiedName))
			throw new System.Exception("Cannot determine the constructed class");

		var subContext = new ConstructorDialogModel(node, context, ServiceLocator.Session);
		// Only the fields variant shows the initializer-list dialog. Its result is stored on the
		// model and later reaches BuildSignature as the last argument. Cancelling either dialog
		// returns false.
		if (isFieldGenerator)
		{
			// Parameter names are generated from the call's arguments so the form can offer them
			// for the chosen fields.
			using (var add_fields = new BuildInitializerListForm(node, ServiceLocator.Session, subContext.CodeBuilder.GenerateParameterNames(node.Arguments)))
			{
				if (add_fields.ShowModal() != DialogResult.OK)
					return false;

				subContext.SetOptions(add_fields.Result);
			}
		}

		// The stub form is anchored at the usage's start offset. Returning true reports that the
		// dialog was accepted.
		using (var dlg = new CreateMethodStubForm(subContext, ServiceLocator.Session, context.StartOffset))
			if (dlg.ShowModal() != DialogResult.OK)
				return false;
		return true;
	}

	/// <summary>
	/// The model CreateMethodStubForm reads for a constructor. Its only scope is the class itself,
	/// its entries are the call's arguments, and IsLoaded is always false.
	/// </summary>
	private class ConstructorDialogModel : ICodeExplorerData
	{
		ClassSymbol cls;
		public readonly FunctionSignatureBuilder CodeBuilder;
		readonly SourceFileSession package;
		/// <summary>
		/// Fields chosen in the initializer-list dialog. It stays null unless SetOptions is called,
		/// which only the fields variant does.
		/// </summary>
		FunctionSignatureBuilder.SignatureTemplate mandatoryFieldList;

		public ConstructorDialogModel(ClassSymbol cls, UsageLocation context, SourceFileSession pkg)
		{
			this.cls = cls;
			CodeBuilder = new FunctionSignatureBuilder(cls.Scope.Name, pkg.CodeEngine.BackendObject);
			package = pkg;
		}

		public CodeModel2.SourceFile[] Nodes { get { return new CodeModel2.SourceFile[] { cls.Scope }; } }
		public CodeModel2.FunctionArgument[] Entries { get { return cls.Arguments; } }
		public bool IsLoaded { get { return false; } }
		public ReloadOptions Options { get { return ReloadOptions.None; } }

		public CodeSnippet Build(ReloadOptions format, bool outsideClass, string ctorDeclarationKind, string ctorName)
		{
			// Builds the constructor signature from the call's argument list. outsideClass is not
			// used, and the chosen fields, if any, go in as the last argument.
			return CodeBuilder.BuildSignature(format, null, cls.Arguments, true, ctorDeclarationKind, ctorName, this.mandatoryFieldList);
		}

		KeyValuePair<string[], string[]> ICodeExplorerData.Split(string[] declaration, string prefix, string postfix)
		{
			// Passes isCtor true, so a top-level ':' that starts an initializer list also ends the
			// declaration part.
			return StubTextBuilder.BuildStub(declaration, cls.Scope.Name, prefix, postfix, package.ServiceObject, true);
		}

		internal void SetOptions(FunctionSignatureBuilder.SignatureTemplate selectedFields)
		{
			mandatoryFieldList = selectedFields;
		}
	}
}

internal class VariableStub : CreateFromUsageAction
{
	public VariableStub(UsageInfo name, ActionContext selection)
		: base(name, selection)
	{
	}

	public override string ToString()
	{
		return string.Format("Create field/variable stub for '{0}'", Info.Name);
	}

	protected override bool ApplyEdit(SourceInsights insights, SourceCoordinates tokenBeginning, UsageLocation context)
	{
		// The engine's variable info is computed from the expression span and the assignment span,
		// each passed as a start offset and a length (end minus start). For example, an expression
		// from offset 40 to 46 is passed as 40 and 6.
		using (var dlg = new CreateMethodStubForm(new VariableDeclarationModel(ServiceLocator.Session.CodeEngine.GetMethodStubInfo(ServiceLocator.Session.MasterTU, ServiceLocator.Session.FilePath, context.ExpressionSpanStartOffset, context.ExpressionSpanEndOffset - context.ExpressionSpanStartOffset, context.StartOffset, context.AssignmentStartOffset, context.AssignmentEndOffset - context.AssignmentStartOffset), context, ServiceLocator.Session), ServiceLocator.Session, context.StartOffset))
			if (dlg.ShowModal() != DialogResult.OK)
				return false;
		return true;
	}

	/// <summary>
	/// The model for a variable stub. Its scopes come from the engine's variable info and it has no
	/// argument entries. Split returns the declaration unchanged with a null second half, so no
	/// separate body is produced.
	/// </summary>
	private class VariableDeclarationModel : ICodeExplorerData
	{
		VariableInfo fields;
		UsageLocation ctx;
		SourceFileSession package;
		FunctionSignatureBuilder fieldList;

		public VariableDeclarationModel(VariableInfo node, UsageLocation context, SourceFileSession package)
		{
			this.fields = node;
			this.ctx = context;
			this.package = package;
			fieldList = new FunctionSignatureBuilder(context.Info.Name, package.CodeEngine.BackendObject);
		}

		public CodeModel2.SourceFile[] Nodes { get { return fields.Scopes; } }
		public bool IsLoaded { get { return (fields.Kind & VariableKind.Static) == 0; } }
		public CodeModel2.FunctionArgument[] Entries { get { return new CodeModel2.FunctionArgument[0]; } }
		public ReloadOptions Options { get { return ReloadOptions.None; } }

		public CodeSnippet Build(ReloadOptions format, bool outsideClass, string declarePrefix, string name)
		{
			// The builder was created with the usage's name, but Build passes the name chosen in
			// the dialog. format, outsideClass and declarePrefix are ignored.
			return fieldList.BuildObjCMethod(fields.Declaration, name);
		}

		public KeyValuePair<string[], string[]> Split(string[] declaration, string prefix, string postfix)
		{
			return new KeyValuePair<string[], string[]>(declaration, null);
		}
	}
}

internal static class StubTextBuilder
{
	/// <summary>
	/// Classifies the lines in order, threading the keyword-category state through ss so a
	/// construct spanning several lines carries over. Each line is paired with a record holding its
	/// zero-based index. The min-operator flag is passed unchanged for every line.
	/// </summary>
	static IEnumerable<KeyValuePair<CodeModel.LineRecord, CharClassifier.KeywordMatch[]>> LinesWithTokens(string[] lines, CharClassifier ls, bool previous_line_ended_with_min_operator)
	{
		CharClassifier.KeywordCategory ss = CharClassifier.KeywordCategory.Default;
		for (int si = 0, i = 0; i < lines.Length; i++)
		{
			var l = lines[i];
			CharClassifier.KeywordMatch[] bs = ls.Classify(l, ref ss, previous_line_ended_with_min_operator);
			yield return new KeyValuePair<CodeModel.LineRecord, CharClassifier.KeywordMatch[]>(new CodeModel.LineRecord { Index = si, Text = l }, bs);
			si++;
		}
	}

	/// <summary>
	/// Walks the tokens once and stops at the first top-level '{', or at ':' for constructors. For
	/// example, ["Foo(int a)", "{", "}"] with ownerClass and prefix "Foo" and postfix "" gives the
	/// declaration ["Foo(int a);"] and the body ["Foo::Foo(int a)", "{", "}"].
	/// </summary>
	public static KeyValuePair<string[], string[]> BuildStub(string[] methodImpl, string ownerClass, string prefix, string postfix, CppLanguageServiceObject languageService, bool isCtor)
	{
		CodeModel splitter = new CodeModel(null, false);
		int opening = 0;

		CodeModel.CodeNode first = new CodeModel.CodeNode(), nameBeforeOpBrace = new CodeModel.CodeNode(), firstIdentifier = new CodeModel.CodeNode(), lastSemicolon = new CodeModel.CodeNode(), previous = new CodeModel.CodeNode(), opBrace = new CodeModel.CodeNode(), closingParen = new CodeModel.CodeNode();
		// Holds text edits (removals and insertions) per line index, applied later when the body
		// lines are rebuilt.
		List<Edit>[] undesired = new List<Edit>[methodImpl.Length];
		foreach (var x in splitter.EnumerateTokens(LinesWithTokens(methodImpl, splitter.GetClassifier(), true), false, false))
		{
			// Parentheses are tracked by depth, and only the outermost '(' and its matching ')'
			// are recorded. The name is the token just before the first top-level '(' that equals
			// the owner class. The first identifier in that position is kept as a fallback.
			if (x.Value == "(")
			{
				if (opening == 0)
					opBrace = x;
				if (opening == 0 && nameBeforeOpBrace.Value == null)
				{
					if (previous.Value == ownerClass)
						nameBeforeOpBrace = previous;
					if (firstIdentifier.Value == null && previous.Token.Category == CharClassifier.KeywordCategory.Identifier)
						firstIdentifier = previous;
				}
				opening++;
			}
			else if (x.Value == ")")
			{
				opening--;
				if (opening == 0)
					closingParen = x;
			}
			else if (opening == 0)
			{
				if (x.Value == ";")
					lastSemicolon = x;

				// For constructors, ':' begins the initializer list, so the signature ends there
				// just as it would at '{'.
				if (x.Value == "{" || isCtor && x.Value == ":")
				{
					first = x;
					break;
				}

				// A top-level virtual or static keyword is scheduled for removal once the next
				// token is seen. On the same line the removal runs up to that token, taking the
				// whitespace between them. For example, "static int f()" removes 7 characters.
				// Across lines, only the keyword itself is removed.
				if (previous.Value == "virtual" || previous.Value == "static")
				{
					int length;
					if (ReferenceEquals(previous.Line, x.Line))
						length = x.Token.Offset - previous.Token.Offset;
					else
						length = previous.Token.GetLength();
					if (undesired[previous.Line.Index] == null)
						undesired[previous.Line.Index] = new List<Edit>();
					undesired[previous.Line.Index].Add(new Edit { Offset = previous.Token.Offset, RemovedLength = length });
				}
			}
			previous = x;
		}

		// When no token matched the owner class, the first identifier before a top-level '('
		// receives the qualifier instead.
		if (!nameBeforeOpBrace.IsValid())
			nameBeforeOpBrace = firstIdentifier;

		if (nameBeforeOpBrace.IsValid())
		{
			if (undesired[nameBeforeOpBrace.Line.Index] == null)
				undesired[nameBeforeOpBrace.Line.Index] = new List<Edit>();
			// A zero-length edit that inserts prefix and "::" just before the name.
			undesired[nameBeforeOpBrace.Line.Index].Add(new Edit { Offset = nameBeforeOpBrace.Token.Offset, RemovedLength = 0, Insertion = prefix + "::" });
		}

		// Without a '{' (or ':' for constructors), the text comes back unchanged as the
		// declaration with an empty body.
		if (!first.IsValid())
			return new KeyValuePair<string[], string[]>(methodImpl, new string[0]);

		var updatedOpenBrace = first.Line.Index;
		// If only whitespace precedes the brace on its line, the declaration ends on the previous
		// line; otherwise that line is cut just before the brace. Either way, the last declaration
		// line is trimmed and closed with ';'.
		if (methodImpl[updatedOpenBrace].Substring(0, first.Token.Offset).Trim() == "")
			updatedOpenBrace--;

		var patchedBeforeBrace = new string[updatedOpenBrace + 1];
		for (int i = 0; i <= updatedOpenBrace; i++)
			patchedBeforeBrace[i] = methodImpl[i];
		if (updatedOpenBrace == first.Line.Index)
			patchedBeforeBrace[updatedOpenBrace] = patchedBeforeBrace[updatedOpenBrace].Substring(0, first.Token.Offset);
		patchedBeforeBrace[updatedOpenBrace] = patchedBeforeBrace[updatedOpenBrace].TrimEnd() + ";";

		int begin = 0;

		// For constructors, the body starts after the line holding the last top-level ';' seen
		// before the signature ended. Blank lines after it are skipped, but the start never moves
		// past the last line.
		if (isCtor && lastSemicolon.IsValid())
		{
			begin = lastSemicolon.Line.Index + 1;
			for (; begin < methodImpl.Length - 1 && string.IsNullOrEmpty(methodImpl[begin].Trim()); begin++)
			{
			}
		}
		var patchedBody = new string[methodImpl.Length - begin];
		// Net number of characters the edits added to the line of the outermost '('. When
		// parenthesis-based indentation is on, continuation lines are shifted by this amount so
		// they stay aligned under the parenthesis.
		int anexingTabsCount = 0;
		bool indentInitializers = languageService.Settings.Formatting.Indentation.EnableParenthesisBasedIndentation;
		for (int i = begin; i < methodImpl.Length; i++)
		{
			bool initializerWithEnclosure = opBrace.Line != null && opBrace.Line.Index == i;
			if (initializerWithEnclosure)
				anexingTabsCount = 0;

			var remodel = methodImpl[i];

			if (undesired[i] != null)
			{
				// Edits are applied right to left by descending offset, so the offsets of earlier
				// edits stay valid after a later one changes the line length.
				undesired[i].Sort((a, b) => b.Offset.CompareTo(a.Offset));
				foreach (var erase in undesired[i])
				{
					remodel = remodel.Substring(0, erase.Offset) + erase.Insertion + remodel.Substring(erase.Offset + erase.RemovedLength);
					// Only edits on the '(' line count toward the shift. For example, inserting
					// "Foo::" (+5) and removing "static " (-7) gives -2.
					if (initializerWithEnclosure & indentInitializers)
						anexingTabsCount += ((erase.Insertion == null ? 0 : erase.Insertion.Length) - erase.RemovedLength);
				}
			}

			if (remodel.StartsWith(postfix))
				remodel = remodel.Substring(postfix.Length);

			// A positive shift appends that many spaces to the leading whitespace. A negative
			// shift removes a run of that many spaces at its last occurrence, and changes nothing
			// if no such run exists.
			if (indentInitializers && anexingTabsCount != 0 & !initializerWithEnclosure)
			{
				var prefixString = IndentationHelper.GetLeadingWhitespace(remodel);
				int currentLength = prefixString.Length;
				if (anexingTabsCount > 0)
					prefixString += new string(' ', anexingTabsCount);
				else
				{
					int actualPosition = prefixString.LastIndexOf(new string(' ', -anexingTabsCount));
					if (actualPosition != -1)
						prefixString = prefixString.Substring(0, actualPosition) + prefixString.Substring(actualPosition - anexingTabsCount);
				}
				remodel = prefixString + remodel.Substring(currentLength);
			}

			// The shift stops applying after the line that holds the matching ')'.
			if (closingParen.Line != null && closingParen.Line.Index == i)
				anexingTabsCount = 0;
			patchedBody[i - begin] = remodel;
		}
		return new KeyValuePair<string[], string[]>(patchedBeforeBrace, patchedBody);

	}

	/// <summary>
	/// Replaces RemovedLength characters at Offset with Insertion; a null Insertion adds nothing.
	/// </summary>
	private struct Edit
	{
		public int Offset, RemovedLength;
		public string Insertion;
	}
}
