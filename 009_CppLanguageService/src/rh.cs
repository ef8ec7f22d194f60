/*
 * Provides three smart tags for a C++ editor. The first offers to generate an empty function body
 * for a declaration that ends in a semicolon. The second suppresses a named compiler warning for
 * one instance, for the project or globally, and the third applies the fix-it edits attached to a
 * diagnostic. CreateImplementationSmartTag.TryCreate checks the declaration under the cursor and
 * records its positions, Resolve keeps those positions aligned as the buffer changes, and the
 * chosen action re-reads semantic info, reformats the declaration and inserts it through
 * InsertLinesIntoView. The two diagnostic tags compute an absolute offset and length from the
 * diagnostic span when built, expose their choices as action objects that call back into the
 * parent tag, and raise TagRemoved after an action is applied.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using ZalmeZa;
using GalleRio;
using ITextStream = Microsoft.VisualStudio.TextManager.Interop.IVsTextStream;
using ITextLines = Microsoft.VisualStudio.TextManager.Interop.IVsTextLines;
using ITextView = Microsoft.VisualStudio.TextManager.Interop.IVsTextView;
using MeldeTia.Tools;
using CppLanguageService;

/// <summary>
/// Smart tag for a function declaration that is closed by a semicolon; it tracks where the
/// declaration sits in the buffer and, when invoked, builds a matching definition with an empty
/// body.
/// </summary>
class CreateImplementationSmartTag : ISmartTagResolver, ISmartTagProvider, IUniversalSmartTag
{
	/// <summary>
	/// Range from the symbol's start to one column past the token at the symbol's end; Resolve
	/// remaps it and may re-read and re-parse the text.
	/// </summary>
	SourceRange m_RpSpan;
	/// <summary>
	/// Receives the end position of the terminating semicolon found by TryCreate, so it marks the
	/// far end of the tracked declaration.
	/// </summary>
	SourceCoordinates m_CallOperator;
	/// <summary>
	/// Receives the location of the parsed name token; together with m_CallOperator it bounds the
	/// span that Resolve reports.
	/// </summary>
	SourceCoordinates m_NameEnd;
	DebugData.SymbolInfo m_TokenId;
	SourceFileSession m_CppLanguageService;
	string m_MethodName;
	ITextBuffer m_TextManager;
	ITextView m_TextView;
	/// <summary>
	/// Set by TryCreate; decides which entries Actions offers.
	/// </summary>
	ImplementationMode m_Action;

	/// <summary>
	/// Returns a tag only when every check passes, and then sets tagSpan from the name to the
	/// semicolon. The symbol must be a function kind, the range must be valid and unprocessed in
	/// the change tracker, and a semicolon must follow before any brace. Any exception yields null
	/// and a default span.
	/// </summary>
	public static ISmartTagResolver TryCreate(SourceFileSession cppLanguageService, NavigationBarManager.NavigationLocation sb, ITextView textView, ITextBuffer textManager, SourceCoordinates cursorPos, out FlatSpan tagSpan)
	{
		tagSpan = default(FlatSpan);
		try
		{
			if (!CodeQueries.IsFunctionKind(sb.Symbol.Kind))
				return null;
			SourceCoordinates callOp = sb.Source.GetPositionCoordinates(sb.Symbol.EndOffset);
			// Takes the token at the symbol's end; its Length is used as that token's last column,
			// and a value below Start means no usable token was found.
			Token beforeCallOp = textManager.GetToken(callOp.Line, callOp.CharOffset + 1);
			if (beforeCallOp.Length < beforeCallOp.Start)
				return null;

			// Moves the end one column past that token so the text read below includes it; a token
			// ending at column 20 gives offset 21.
			callOp.CharOffset = beforeCallOp.Length + 1;

			SourceRange spanStart = new SourceRange(sb.Source.GetPositionCoordinates(sb.Symbol.StartOffset), callOp);
			// Both checks defer to the change tracker: an invalid range, or a name already marked
			// by MarkProcessed in CreateImplementation, stops here.
			if (!cppLanguageService.changeTracker.IsValidRange(spanStart))
				return null;
			if (cppLanguageService.changeTracker.IsProcessed(sb.Info.Name))
				return null;

			string spanStr;
			if (!Microsoft.VisualStudio.ErrorHandler.Succeeded(textView.GetTextStream(spanStart.Start.Line, spanStart.Start.CharOffset, spanStart.End.Line, spanStart.End.CharOffset, out spanStr)))
				return null;

			SourceCoordinates nextSemicolon = SourceCoordinates.Invalid;
			// Scans tokens forward from the end of the range: a brace before any semicolon means a
			// block follows instead of a plain ';', so no tag is offered; the first semicolon's
			// end position closes the declaration.
			using (PreprocessorLines.LineTokenizer tokenizer = new PreprocessorLines.LineTokenizer(cppLanguageService, null, callOp.Line, callOp.CharOffset, textManager))
			{
				foreach (PreprocessorLines.TokenSpan e in tokenizer.EnumerateTokens(true, callOp.CharOffset, -1, false))
				{
					string val = tokenizer.GetTokenText(e);
					if (val == "{" || val == "}")
						return null;
					if (val == ";")
					{
						nextSemicolon = e.EndPosition;
						break;
					}
				}
			}

			if (!nextSemicolon.Valid)
				return null;

			string methodName = sb.Info.GetQualifiedName();
			bool deltaOper = false;

			// A leading tilde marks a destructor name; it is stripped before parsing and
			// remembered so a constructor-kind symbol below maps to Destructor.
			if (methodName.StartsWith("~"))
			{
				deltaOper = true;
				methodName = methodName.Substring(1);
			}

			// Parses with the range start so part locations come out in buffer coordinates; the
			// first NameToken supplies the name location and the display text.
			DeclarationParts parsed = DeclarationParts.Parse(spanStr, spanStart.Start, methodName, true, true);
			if (parsed == null || parsed.Parts == null)
				return null;

			DeclarationParts.NameToken method = CollectionHelpers.Find<DeclarationParts.Part>(parsed.Parts, _ => _ is DeclarationParts.NameToken, null) as DeclarationParts.NameToken;
			if (method == null || !method.Location.Valid)
				return null;

			ImplementationMode action;
			// Constructor-kind symbols become Constructor or Destructor according to the tilde;
			// other functions become ConstFunction when the parse found a bracketed group,
			// otherwise Function.
			if (sb.Symbol.Kind == SymbolKind.Constructor)
				action = deltaOper ? ImplementationMode.Destructor : ImplementationMode.Constructor;
			else
				action = parsed.HasBracketedGroup ? ImplementationMode.ConstFunction : ImplementationMode.Function;

			tagSpan = TextBufferUtilities.CreateFlatSpanBetween(method.Location, nextSemicolon, textManager);
			return new CreateImplementationSmartTag(spanStart, nextSemicolon, method.Location, sb.Info, textView, textManager, cppLanguageService, method.Text, action);
		}
		catch
		{
			tagSpan = default(FlatSpan);
			return null;
		}
	}

	private CreateImplementationSmartTag(SourceRange spanStart, SourceCoordinates callOperator, SourceCoordinates nameEnd, DebugData.SymbolInfo tokenId, ITextView textView, ITextBuffer textManager, SourceFileSession cppLanguageService, string methodName, ImplementationMode action)
	{
		m_RpSpan = spanStart;
		m_CallOperator = callOperator;
		m_TokenId = tokenId;
		m_TextView = textView;
		m_TextManager = textManager;
		m_CppLanguageService = cppLanguageService;
		m_MethodName = methodName;
		m_NameEnd = nameEnd;
		m_Action = action;
	}

	/// <summary>
	/// Remaps all three tracked positions through one buffer change so they keep pointing at the
	/// same text.
	/// </summary>
	void ShiftBy(TextChange change)
	{
		m_RpSpan = new SourceRange(TextBufferUtilities.MapCoordinates(m_RpSpan.Start, change), TextBufferUtilities.MapCoordinates(m_RpSpan.End, change));
		m_CallOperator = TextBufferUtilities.MapCoordinates(m_CallOperator, change);
		m_NameEnd = TextBufferUtilities.MapCoordinates(m_NameEnd, change);
	}

	/// <summary>
	/// Classifies the change against the range from the declaration start to the semicolon and
	/// answers None, Insert or Navigate; Insert also returns the span from the name to the
	/// semicolon.
	/// </summary>
	public SmartTagAction Resolve(ITextBuffer buffer, TextChange change, out SpanResult result)
	{
		TextBufferUtilities.SpanPosition position = TextBufferUtilities.ClassifySpanPosition(new SourceRange(m_RpSpan.Start, m_CallOperator), change);
		switch (position)
		{
			// A change after the tracked range leaves every stored position as is.
			case TextBufferUtilities.SpanPosition.After:
				result = default(SpanResult);
				return SmartTagAction.None;
			// A change inside the range is absorbed by remapping, and the tag stays offered over
			// the name-to-semicolon span.
			case TextBufferUtilities.SpanPosition.Within:
				ShiftBy(change);
				result = new SpanResult { Span = TextBufferUtilities.CreateFlatSpanBetween(m_NameEnd, m_CallOperator, buffer) };
				return SmartTagAction.Insert;
			case TextBufferUtilities.SpanPosition.Before:
				// Continues only if the change's old span touches neither the start, the last
				// column of m_RpSpan nor the last column before the semicolon end; TextDelta(0,
				// -1) steps back one column, so for a semicolon ending at column 31 column 30 is
				// checked. The declaration is then re-read and must still parse.
				if (!change.GetOldSpan().Contains(m_RpSpan.Start) && !change.GetOldSpan().Contains(m_RpSpan.End + new TextDelta(0, -1)) && !change.GetOldSpan().Contains(m_CallOperator + new TextDelta(0, -1)))
				{
					ShiftBy(change);
					string text;
					if (Microsoft.VisualStudio.ErrorHandler.Succeeded(m_TextView.GetTextStream(m_RpSpan.Start.Line, m_RpSpan.Start.CharOffset, m_CallOperator.Line, m_CallOperator.CharOffset, out text)))
					{
						DeclarationParts parsed = DeclarationParts.Parse(text, m_RpSpan.Start, m_MethodName, true, true);
						if (parsed != null && parsed.Parts != null)
						{
							result = new SpanResult { Span = TextBufferUtilities.CreateFlatSpanBetween(m_NameEnd, m_CallOperator, buffer) };
							return SmartTagAction.Insert;
						}
					}
				}
				break;
		}

		// Every other outcome, including a failed read or parse in the Before case, yields
		// Navigate with a default result.
		result = default(SpanResult);
		return SmartTagAction.Navigate;
	}

	/// <summary>
	/// Inclusive at both ends, from the declaration start up to the stored semicolon end.
	/// </summary>
	public bool CanResolveAt(SourceCoordinates pos)
	{
		//We intentionally do not extend the span to include the trailing semicolon because it's very likely to interfere with unsaved changes. Let's restrict the area of interest to what we certainly know about.
		return pos >= m_RpSpan.Start && pos <= m_CallOperator;
	}

	/// <summary>
	/// One menu entry; it stores the layout flags and forwards Invoke to CreateImplementation on
	/// the parent tag.
	/// </summary>
	class ImplementationAction : IUniversalSmartTagAction
	{
		CreateImplementationSmartTag m_Parent;
		bool m_AppendInitList;
		bool m_OneArgumentPerLine;
		string m_Text;

		public ImplementationAction(CreateImplementationSmartTag parent, bool oneArgumentPerLine, bool appendInits = false)
		{
			m_Parent = parent;
			m_OneArgumentPerLine = oneArgumentPerLine;
			m_AppendInitList = appendInits;
		}

		public IUniversalSmartTagAction[] NestedActions
		{
			get { return null; }
		}

		public void Invoke()
		{
			m_Parent.CreateImplementation(m_OneArgumentPerLine, m_AppendInitList);
		}

		public bool Enabled
		{
			get { return true; }
		}

		public string Text
		{
			get { return m_Text; }
			internal set { m_Text = value; }
		}

		public Image Image
		{
			get { return VisualGDBLanguageServices.Resources.bulb16; }
		}
	}

	enum ImplementationMode
	{
		Function,
		ConstFunction,
		Constructor,
		Destructor,
	}

	/// <summary>
	/// ConstFunction offers both argument layouts, Constructor offers the body with or without an
	/// initializer list (both one argument per line), and every other mode offers one entry with
	/// all arguments on one line.
	/// </summary>
	public IEnumerable<IUniversalSmartTagAction> Actions
	{
		get
		{
			switch (m_Action)
			{
				case ImplementationMode.ConstFunction:
					return new IUniversalSmartTagAction[]
					{
						new ImplementationAction(this, true) { Text = "Create implementation for '" + m_MethodName + "' (one argument per line)" },
						new ImplementationAction(this, false) { Text = "Create implementation for '" + m_MethodName + "' (all arguments on one line)" },
					};
				case ImplementationMode.Constructor:
					return new IUniversalSmartTagAction[]
					{
						new ImplementationAction(this, true) { Text = "Create implementation for '" + m_MethodName + "'" },
						new ImplementationAction(this, true, true) { Text = "Create implementation and initialization list for '" + m_MethodName + "'" },
					};
				default:
					return new IUniversalSmartTagAction[] { new ImplementationAction(this, false) { Text = "Create implementation for '" + m_MethodName + "'" } };
			}
		}
	}

	/// <summary>
	/// Re-derives the declaration from fresh semantic info rather than the stored text, formats it
	/// as a definition, optionally adds an initializer list, appends empty braces and inserts the
	/// lines. Any failure is logged and reported and leaves the tag in place.
	/// </summary>
	internal void CreateImplementation(bool oneArgumentPerLine, bool createInitList)
	{
		try
		{
			// Jumps and Classes must both be present; Classes is read later for the initializer
			// list.
			DebugData def = m_CppLanguageService.GetSemanticInfo(ParseFlags.StatementOpenBrace, true);
			if (def == null || def.Jumps == null || def.Classes == null)
				throw new Exception("Cannot fetch entity range information block");

			SourceText file = m_CppLanguageService.CodeEngine.GetSourceText(m_CppLanguageService.FilePath);
			if (file == null)
				throw new Exception("Cannot fetch file contents for " + m_CppLanguageService.FilePath);

			int line;
			int index;
			// Snaps the stored start to the nearest real buffer position before looking up the
			// enclosing scope.
			Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(m_TextView.GetNearestPosition(m_RpSpan.Start.Line, m_RpSpan.Start.CharOffset, out line, out index));

			int pos = file.CharToByteIndex(line);

			var entity = def.FindScope(pos);
			// A scope whose end equals its start means nothing is found at that position any more.
			if (entity.End == entity.Start)
				throw new Exception("The specified entity no longer exists in the source file");

			var entityToken = def.GetFunction(entity.ScopeId);
			if (!CodeQueries.IsFunctionKind(entityToken.Kind))
				throw new Exception("The specified entity is not a function/method");

			DebugData.SymbolInfo entityName;
			if (!def.Symbols.TryGetValue(entity.ScopeId, out entityName))
				throw new Exception("Cannot determine entity name");

			int startLine, startIdx, endLine, endIdx;

			// Scope bounds are byte offsets in the source text; they are converted to character
			// offsets and then to view line and column pairs.
			int startOffset = file.ByteToCharIndex(entity.Start);
			int endOffset = file.ByteToCharIndex(entity.End);

			Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(m_TextView.GetLineAndColumn(startOffset, out startLine, out startIdx));
			Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(m_TextView.GetLineAndColumn(endOffset, out endLine, out endIdx));

			// As in TryCreate, the end moves one column past the last token, treating the token's
			// Length as its last column.
			var exprEnd = m_TextManager.GetToken(endLine, endIdx + 1);
			if (exprEnd.Length < exprEnd.Start)
				throw new Exception("Cannot extract the size of last expression token");

			endIdx = exprEnd.Length + 1;

			string str;
			Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(m_TextView.GetTextStream(startLine, startIdx, endLine, endIdx, out str));
			string methodName = entityName.GetQualifiedName();
			if (methodName.StartsWith("~"))
				methodName = methodName.Substring(1);
			var parsed = DeclarationParts.Parse(str, new SourceCoordinates(startLine, startIdx), methodName, true, true);
			if (parsed == null || parsed.Parts == null)
				throw new Exception("Cannot parse entity declaration");

			// This value is the one InsertLinesIntoView receives at the end.
			string oldFileContents = m_CppLanguageService.GetCounterpartFile(true);

			// The generated definition uses the symbol's qualified formatted name in place of the
			// name parsed from the declaration text.
			parsed.SetNameText(entityName.GetFormattedName(MemberFlags.QualifiedName));

			try
			{
				// For each type-name word that is a class with exactly one class definition, if
				// that definition's text ends in '::' plus the word, the word is replaced: "Node"
				// with definition text "List::Node" becomes "List::Node". Failures are only
				// logged, so the unqualified names remain.
				foreach (var h in parsed.Parts)
				{
					var ct = h as DeclarationParts.Word;
					if (ct != null && ct.IsTypeName)
					{
						var nestedLoc = ct.Location;
						if (CodeQueries.IsClassKind(m_CppLanguageService.GetSymbolInfo(nestedLoc).Kind))
						{
							var nestedLocDefs = m_CppLanguageService.FindEntityReferences(nestedLoc, CharClassifier.KeywordCategory.Type, null, true, CodeCompletionMode.Definition, ExpressionMode.Default, true, SourceFileSession.ParseTrigger.Forced);
							if (nestedLocDefs != null && nestedLocDefs.Length == 1 && nestedLocDefs[0].Symbol.m_EntityID != null && CodeQueries.IsClassKind(nestedLocDefs[0].Symbol.Kind))
							{
								string nestedTypeName = nestedLocDefs[0].SymbolText;
								int lastDoubleColon = nestedTypeName.LastIndexOf("::");
								if (lastDoubleColon != -1 && nestedTypeName.Substring(lastDoubleColon + 2) == ct.Text)
									ct.Text = nestedTypeName;
							}
						}
					}
				}
			}
			catch(Exception ex)
			{
				m_CppLanguageService.SmartTagsLog.f_2(ex, "while trying to resolve nested type names");
			}

			// Renders the parsed parts as an implementation, using the requested argument layout
			// and the session's indent size and tab setting.
			var newDef = parsed.Format(m_CppLanguageService.ServiceObject, oneArgumentPerLine, m_CppLanguageService.IndentSize, m_CppLanguageService.UseTabs, DeclarationParts.RenderMode.Implementation, "");
			// The initializer list is added only when requested, for a constructor whose OwnerId
			// is not uint.MaxValue.
			if (createInitList && entityToken.Kind == SymbolKind.Constructor && entityToken.OwnerId != uint.MaxValue)
			{
				bool initListDelim = true;

				// Either comma layout puts each initializer on a line after its delimiter; any
				// other setting starts a new line before the delimiter.
				bool newLines = (m_CppLanguageService.ServiceObject.Settings.Formatting.NewLines.MemberInitializers == CppEngine.Statements.StatementFormattingSettings.MemberInitializerLayout.StartLinesWithCommas || m_CppLanguageService.ServiceObject.Settings.Formatting.NewLines.MemberInitializers == CppEngine.Statements.StatementFormattingSettings.MemberInitializerLayout.EndLinesWithCommas);

				newDef.Indent();

				DebugData.ClassInfo.ClassMember ctor;
				if (def.Classes.Members.TryGetValue(entityToken.OwnerId, out ctor) && ctor.Members != null)
				{
					// Only fields and base classes whose symbols are found take part, in member
					// order, each written as its name followed by "()". With fields a and b and a
					// non-comma layout, the lines read ": a()" and ", b()".
					foreach (var h in ctor.Members)
					{
						if (h.Kind == SymbolKind.Field || h.Kind == SymbolKind.BaseClass)
						{
							DebugData.SymbolInfo initName;
							if (def.Symbols.TryGetValue(h.SymbolId, out initName))
							{
								string initVal = initName.GetName();

								if (!newLines)
									newDef.NewLine();
								if (initListDelim)
									newDef.Append(newLines ? "" : " ", ":");
								else
									newDef.Append(newLines ? "" : " ", ",");
								// Only the first initializer gets the colon; all later ones get a
								// comma.
								initListDelim = false;
								if (newLines)
									newDef.NewLine();
								newDef.Append(" ", initVal + "()");
							}
						}
					}
				}
				newDef.Outdent();
			}

			// Unless the function newline setting is Remove, the opening brace goes on its own
			// line.
			if (m_CppLanguageService.ServiceObject.Settings.Formatting.NewLines.Functions != CppEngine.Statements.StatementFormattingSettings.NewLineMode.Remove)
				newDef.NewLine();

			newDef.Append(" ", "{");
			newDef.NewLine();
			newDef.Append(null, "}");

			// After insertion the name is marked processed so TryCreate rejects it from now on,
			// and this tag is withdrawn.
			TextBufferUtilities.InsertLinesIntoView(m_CppLanguageService.ServiceObject, oldFileContents, -1, newDef.ToLines(), 0);
			m_CppLanguageService.changeTracker.MarkProcessed(entityName);
			m_CppLanguageService.SmartTags.RemoveDynamicTag(this);
		}
		catch (Exception ex)
		{
			m_CppLanguageService.SmartTagsLog.f_2(ex, "while trying to create implementation for '" + m_MethodName + "'");
			CppLanguageServiceObject.ReportException(ex, false);
		}
	}

	public bool IsEphemeral
	{
		get { return false; }
	}

	public void Dispose()
	{
	}
}

class IgnoreWarningSmartTag : IStaticSmartTag
{
	EventHandler m_TagRemoved;
	AnnotatedSpan m_Diag;
	string m_WarningName;
	ITextLines m_Buffer;
	ITextStream m_Stream;
	private int m_InitialOffset;
	private int m_InitialLength;
	private ProjectJalsaVioBackend m_Source;
	private SourceInsights.DiagnosticEntry m_Warning;

	//It's OK to re-resolve the span instead of keeping an IVsMarker because any changes to the buffer will immediately remove the tag
	public int InitialOffset { get { return m_InitialOffset; } }
	public int InitialLength { get { return m_InitialLength; } }

	public event EventHandler TagRemoved { add { m_TagRemoved += value; } remove { m_TagRemoved -= value; } }
	private readonly SourceInsights m_Insights;

	public IgnoreWarningSmartTag(AnnotatedSpan diag, SourceInsights.DiagnosticEntry warning, ITextLines buffer, ITextStream spanStream, string warningName, ProjectJalsaVioBackend source, SourceInsights insights)
	{
		m_Diag = diag;
		m_Warning = warning;
		m_Buffer = buffer;
		m_Stream = spanStream;
		m_WarningName = warningName;
		m_Source = source;
		m_Insights = insights;
		// The absolute offset is the start line's position plus the start column; the length
		// counts both end columns, so columns 4 to 9 on one line give 6. A multi-line span uses
		// the end line's position plus its end column the same way.
		Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(buffer.GetPositionOfLine(diag.Span.iStartLine, out m_InitialOffset));
		m_InitialOffset += diag.Span.iStartIndex;
		if (diag.Span.iEndLine == diag.Span.iStartLine)
			m_InitialLength = diag.Span.iEndIndex - diag.Span.iStartIndex + 1;
		else
		{
			int end;
			Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(buffer.GetPositionOfLine(diag.Span.iEndLine, out end));
			end += diag.Span.iEndIndex;
			m_InitialLength = end - m_InitialOffset + 1;
		}
	}

	public IEnumerable<IUniversalSmartTagAction> Actions
	{
		get
		{
			// The project-scope choice is offered only when the source is open in a project.
			if (m_Source.IsOpenInProject)
				return new IUniversalSmartTagAction[] { new IgnoreWarningAction(this, IgnoreScope.Instance), new IgnoreWarningAction(this, IgnoreScope.Project), new IgnoreWarningAction(this, IgnoreScope.Global) };
			else
				return new IUniversalSmartTagAction[] { new IgnoreWarningAction(this, IgnoreScope.Instance), new IgnoreWarningAction(this, IgnoreScope.Global) };
		}
	}

	public bool IsEphemeral
	{
		get { return false; }
	}

	public void Dispose()
	{
	}

	/// <summary>
	/// Applies the chosen scope and then raises TagRemoved; failures in the Project and Instance
	/// branches are reported and still reach the event.
	/// </summary>
	void ApplyAction(IgnoreScope loc)
	{
		switch (loc)
		{
		case IgnoreScope.Global:
			// The global list is semicolon-separated; wrapping both sides in semicolons matches
			// whole entries, so with "unused;shadow" and name "shadow", ";unused;shadow;" contains
			// ";shadow;" and nothing is appended.
			if (string.IsNullOrEmpty(m_Source.BackendObject.Settings.ErrorReporting.IgnoredWarningGroups))
				m_Source.BackendObject.Settings.ErrorReporting.IgnoredWarningGroups = m_WarningName;
			else if (!(";" + m_Source.BackendObject.Settings.ErrorReporting.IgnoredWarningGroups + ";").Contains(";" + m_WarningName + ";"))
				m_Source.BackendObject.Settings.ErrorReporting.IgnoredWarningGroups += ";" + m_WarningName;
			
			m_Source.BackendObject.Settings.Save();
			MessageBox.Show("Settings updated. Please re-open your solution for the changes to take effect.", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
			break;

		case IgnoreScope.Project:
			try
			{
				ProjectHandle project = ServiceHost.SettingsManager.GetInstance().GetHierarchyForFile(m_Source.ProjectPath);
				if (project == null)
					throw new Exception("Could not find " + m_Source.ProjectPath);

				using (ProjectSettingsHandle projInfo = project.OpenSettings(true))
				{
					VisualGDB.JalsaVioSettings jalsaVio = projInfo.b_2().JalsaVio;

					// The same flag goes into both the C and the C++ flags, appended with a space
					// unless either string already contains it.
					string command = "-Wno-" + m_WarningName;

					if (string.IsNullOrEmpty(jalsaVio.CFLAGS))
						jalsaVio.CFLAGS = command;
					else if (!jalsaVio.CFLAGS.Contains(command))
						jalsaVio.CFLAGS += " " + command;

					if (string.IsNullOrEmpty(jalsaVio.CXXFLAGS))
						jalsaVio.CXXFLAGS = command;
					else if (!jalsaVio.CXXFLAGS.Contains(command))
						jalsaVio.CXXFLAGS += " " + command;

					// The edited settings are assigned back while the settings handle is still
					// open.
					projInfo.b_2().JalsaVio = jalsaVio;
				}

				// Reattaching the project after the edit lets it pick up the new flags.
				m_Source.BackendObject.ProjectManager.ReattachProjectByPath(m_Source.ProjectPath);
			}
			catch (Exception ex)
			{
				CppLanguageServiceObject.ReportException(ex, true);
			}
			break;

		case IgnoreScope.Instance:
			try
			{
				ApplyToSourceFile();
			}
			catch (Exception ex)
			{
				CppLanguageServiceObject.ReportException(ex, true);
			}
			break;
		}

		if (m_TagRemoved != null)
			m_TagRemoved(this, EventArgs.Empty);
	}

	private void ApplyToSourceFile()
	{
		SourceCoordinates spanStart = new SourceCoordinates(m_Diag.Span.iStartLine, m_Diag.Span.iStartIndex);
		SourceCoordinates resolvedStart = m_Insights.MapSourceCoordinates(spanStart, AdornmentSet.ParseOptions.None);
		if (!resolvedStart.Valid)
			throw new Exception("Changes to source file prevent the automatic editing. Please save your code.");

		int spanLen;
		// Reads the whole line to copy its indentation.
		Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(m_Buffer.GetLengthOfLine(spanStart.Line, out spanLen));

		string lineText;
		Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(m_Buffer.GetLineText(spanStart.Line, 0, spanStart.Line, spanLen, out lineText));
		string indent = IndentationHelper.GetLeadingWhitespace(lineText);

		string newLine = TextBufferUtilities.GetLineEnding(m_Buffer, spanStart.Line);

		TextSpanExtensions.ReplaceText(m_Buffer, SourceRange.FromPoint(new SourceCoordinates(spanStart.Line, 0)), indent + "#pragma GCC diagnostic push" + newLine + indent + "#pragma GCC diagnostic ignored \"-W" + m_WarningName + "\"" + newLine);
		TextSpanExtensions.ReplaceText(m_Buffer, SourceRange.FromPoint(new SourceCoordinates(spanStart.Line + 3, 0)), indent + "#pragma GCC diagnostic pop" + newLine);
	}

	/// <summary>
	/// One menu entry for a scope; Invoke forwards to ApplyAction.
	/// </summary>
	private class IgnoreWarningAction : IUniversalSmartTagAction
	{
		IgnoreWarningSmartTag m_Parent;
		IgnoreScope m_Location;

		public IgnoreWarningAction(IgnoreWarningSmartTag parent, IgnoreScope loc)
		{
			m_Parent = parent;
			m_Location = loc;
		}

		public IUniversalSmartTagAction[] NestedActions
		{
			get { return null; }
		}

		public void Invoke()
		{
			m_Parent.ApplyAction(m_Location);
		}

		public bool Enabled
		{
			get { return true; }
		}

		public string Text
		{
			get
			{
				switch (m_Location)
				{
					case IgnoreScope.Global:
						return "Ignore this issue globally (-Wno-" + m_Parent.m_WarningName + ")";
					case IgnoreScope.Project:
						return "Ignore this issue for '" + Path.GetFileNameWithoutExtension(m_Parent.m_Source.ProjectPath) + "' project (-Wno-" + m_Parent.m_WarningName + ")";
					case IgnoreScope.Instance:
						return "Ignore this instance of the issue (#pragma GCC diagnostic ignored \"-W" + m_Parent.m_WarningName + "\")";
					default:
						// Fallback for a value outside the three scopes.
						return "???";
				}
			}
		}

		public Image Image
		{
			get { return VisualGDBLanguageServices.Resources.bulb16; }
		}
	}

	enum IgnoreScope { Global, Project, Instance };
}

/// <summary>
/// Smart tag that offers the fix-it edits of a diagnostic and a tree of fix-it nodes, and raises
/// TagRemoved after one is applied.
/// </summary>
class FixItSmartTag : IStaticSmartTag
{
	private readonly SourceInsights.DiagnosticEntry m_Entry;
	private readonly ITextStream m_SpanStream;
	private List<SourceInsights.FixItEdit> m_PrimaryEdits;
	private SourceInsights m_CppLanguageService;
	private readonly IHierarchyNode[] m_FixIts;
	private int m_InitialOffset;
	private int m_InitialLength;
	private List<SourceInsights.FixItEdit> m_SecondaryEdits;
	private ITextLines m_Buffer;
	private EventHandler m_TagRemoved;

	public FixItSmartTag(AnnotatedSpan diag, SourceInsights.DiagnosticEntry warning, ITextLines buffer, ITextStream spanStream, SourceInsights cppLanguageService, params IHierarchyNode[] fixIt)
	{
		m_Entry = warning;
		m_SpanStream = spanStream;
		m_CppLanguageService = cppLanguageService;

		// Keeps its own copy of the nodes passed in; null stays null.
		m_FixIts = fixIt != null ? fixIt.ToArray() : null;
		// Offset and length follow the same inclusive calculation as in IgnoreWarningSmartTag.
		Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(buffer.GetPositionOfLine(diag.Span.iStartLine, out m_InitialOffset));
		m_InitialOffset += diag.Span.iStartIndex;
		if (diag.Span.iEndLine == diag.Span.iStartLine)
			m_InitialLength = diag.Span.iEndIndex - diag.Span.iStartIndex + 1;
		else
		{
			int end;
			Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(buffer.GetPositionOfLine(diag.Span.iEndLine, out end));
			end += diag.Span.iEndIndex;
			m_InitialLength = end - m_InitialOffset + 1;
		}
		m_PrimaryEdits = warning.PrimaryEdits;
		m_SecondaryEdits = warning.SecondaryEdits;
		m_Buffer = buffer;
	}

	public int InitialOffset { get { return m_InitialOffset; } }
	public int InitialLength { get { return m_InitialLength; } }

	/// <summary>
	/// Primary edits get priority 0; each fix-it node and each of its parents is added with its
	/// Depth when it is an IDepthAwareNode, else 0. OrderBy is stable, so entries with equal
	/// priority keep this insertion order.
	/// </summary>
	public IEnumerable<IUniversalSmartTagAction> Actions
	{
		get
		{
			List<OrderedAction> l = new List<OrderedAction>();

			if (m_PrimaryEdits != null)
				foreach (SourceInsights.FixItEdit s in m_PrimaryEdits)
					l.Add(new OrderedAction(new FixItEditAction(s, this), 0));
			
			foreach(var v in m_FixIts.EnsureNotNull())
			  if (v != null)
			    for (IHierarchyNode cur = v; cur != null; cur = cur.Parent)
			      if (cur != null)
				    l.Add(new OrderedAction(new NestedFixItAction(cur, this), (cur as IDepthAwareNode)?.Depth ?? 0));

			return l.OrderBy(_ => _.Priority).Select(_ => _.ActionItem);
		}
	}

	/// <summary>
	/// Pairs an action with its sort key for Actions.
	/// </summary>
	struct OrderedAction
	{
		public readonly IUniversalSmartTagAction ActionItem;
		public readonly int Priority;

		public OrderedAction(IUniversalSmartTagAction actionItem, int priority)
		{
			ActionItem = actionItem;
			Priority = priority;
		}
	}

	public bool IsEphemeral { get { return false; } }

	public void Dispose()
	{
	}

	/// <summary>
	/// Maps the edit's recorded positions to the current buffer and applies it; any position that
	/// can no longer be mapped throws.
	/// </summary>
	private void AddFixItToSourceFile(SourceInsights.FixItEdit fixIt)
	{
		SourceCoordinates c1 = m_CppLanguageService.MapSourceCoordinates(fixIt.Span.Start, AdornmentSet.ParseOptions.None);
		SourceCoordinates c2 = m_CppLanguageService.MapSourceCoordinates(fixIt.Span.End, AdornmentSet.ParseOptions.None);
		if (!c1.Valid || !c2.Valid)
			throw new Exception("The edits made to the source file conflict with FixIt actions");

		if (fixIt is SourceInsights.FixItEdit.TextEdit)
		{
			var t = fixIt as SourceInsights.FixItEdit.TextEdit;
			// A text edit replaces the mapped range with its new text.
			TextBufferUtilities.ReplaceText(m_Buffer, c1, c2, t.newText);
		}
		else if (fixIt is SourceInsights.FixItEdit.MoveEdit)
		{
			// A move edit copies the source range's text into the destination range and empties
			// the source range.
			var t = fixIt as SourceInsights.FixItEdit.MoveEdit;
			SourceCoordinates c1b = m_CppLanguageService.MapSourceCoordinates(t.SourceSpan.Start, AdornmentSet.ParseOptions.None);
			SourceCoordinates c2b = m_CppLanguageService.MapSourceCoordinates(t.SourceSpan.End, AdornmentSet.ParseOptions.None);
			if (!c1b.Valid || !c2b.Valid)
				throw new Exception("The edits made to the source file conflict with FixIt actions");

			string txt;
			Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(m_Buffer.GetLineText(c1b.Line, c1b.CharOffset, c2b.Line, c2b.CharOffset, out txt));
			// The later of the two ranges is changed first, so the earlier range's coordinates
			// stay valid for the second edit.
			if (c1b > c1)
			{
				TextBufferUtilities.ReplaceText(m_Buffer, c1b, c2b, "");
				TextBufferUtilities.ReplaceText(m_Buffer, c1, c2, txt);
			}
			else
			{
				TextBufferUtilities.ReplaceText(m_Buffer, c1, c2, txt);
				TextBufferUtilities.ReplaceText(m_Buffer, c1b, c2b, "");
			}
		}
	}

	private class FixItEditAction : IUniversalSmartTagAction
	{
		private SourceInsights.FixItEdit m_fixIt;
		private FixItSmartTag m_Parent;

		public FixItEditAction(SourceInsights.FixItEdit t, FixItSmartTag parent)
		{
			m_fixIt = t;
			m_Parent = parent;
		}

		/// <summary>
		/// Applies the edit and then raises TagRemoved through NotifyChanged; failures are reported
		/// and do not raise the event.
		/// </summary>
		public void Invoke()
		{
			try
			{
				m_Parent.AddFixItToSourceFile(m_fixIt);
				m_Parent.NotifyChanged();
			}
			catch (Exception ex)
			{
				CppLanguageServiceObject.ReportException(ex, true);
			}
		}

		public bool Enabled
		{
			get { return true; }
		}

		public string Text
		{
			get { return m_fixIt.ToString(); }
		}

		public Image Image
		{
			get { return VisualGDBLanguageServices.Resources.bulb16; }
		}

		public IUniversalSmartTagAction[] NestedActions
		{
			get { return null; }
		}
	}

	private class NestedFixItAction : IUniversalSmartTagAction
	{
		private IHierarchyNode m_FixIt;
		private FixItSmartTag m_Parent;
		private IUniversalSmartTagAction[] m_NestedActions;

		public NestedFixItAction(IHierarchyNode fixIt, FixItSmartTag parent)
		{
			m_FixIt = fixIt;
			m_Parent = parent;
		}

		/// <summary>
		/// The event is raised only when Matches returns true; exceptions are reported.
		/// </summary>
		public void Invoke()
		{
			try
			{
				if (m_FixIt.Matches(m_Parent.m_CppLanguageService))
					m_Parent.NotifyChanged();
			}
			catch (Exception ex)
			{
				CppLanguageServiceObject.ReportException(ex, true);
			}
		}

		public bool Enabled
		{
			get { return true; }
		}

		public string Text
		{
			get { return m_FixIt.ToString(); }
		}

		public Image Image
		{
			get { return VisualGDBLanguageServices.Resources.bulb16; }
		}

		public IUniversalSmartTagAction[] NestedActions
		{
			// Child actions are built once on first access and cached; a node with null Children
			// gives null.
			get { return m_NestedActions ?? (m_NestedActions = m_FixIt.Children?.ArraySelect(sub => new NestedFixItAction(sub, m_Parent))); }
		}
	}

	public event EventHandler TagRemoved
	{
		add
		{
			m_TagRemoved += value;
		}
		remove
		{
			m_TagRemoved -= value;
		}
	}

	/// <summary>
	/// Raises TagRemoved when any handler is attached.
	/// </summary>
	internal void NotifyChanged()
	{
		if (m_TagRemoved != null)
			m_TagRemoved(this, EventArgs.Empty);
	}
}
