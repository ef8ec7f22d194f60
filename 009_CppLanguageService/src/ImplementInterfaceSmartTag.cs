/*
 * Offers a smart tag on an interface token inside a class that inserts stubs for the interface
 * methods the class has not implemented. The stubs are either in-class bodies, or declarations
 * plus out-of-class definitions in the counterpart file. Resolve and CanResolveAt keep the tag's
 * token position in step with edits, and two ImplementAction entries both call
 * ApplyImplementation. That method reparses the file, finds the implementation site and enclosing
 * class again, groups missing methods by declaring interface, loads each interface's file once
 * through a shared SourceFileInfo, parses each declaration and formats the stubs at the class's
 * indentation. On success the tag removes itself; any failure is reported rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CppEngine.Statements;
using CppLanguageService;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using ZalmeZa;
using GalleRio;

internal class ImplementInterfaceSmartTag : ISmartTagResolver, ISmartTagProvider, IUniversalSmartTag, IDisposable
{
	readonly ITextBuffer buffer;
	readonly IVsTextView textView;
	/// <summary>
	/// Start of the interface token and the only field changed after construction; Resolve shifts
	/// it when an edit moves the token.
	/// </summary>
	SourceCoordinates cursorPosition;
	readonly DebugData.ParseTreeNodes.ImplementationSite ifaceBind;
	readonly DebugData.SymbolInfo positionMethod;
	/// <summary>
	/// Text of the interface token; its Length sets the tag's span, and it appears in the action
	/// captions.
	/// </summary>
	readonly string ifaceToken;
	readonly DebugData.SymbolInfo[] missingMethods;
	readonly SourceFileSession service;

	public ImplementInterfaceSmartTag(ITextBuffer buffer, IVsTextView textView, SourceCoordinates cursorPosition, DebugData.ParseTreeNodes.ImplementationSite ifaceBind, DebugData.SymbolInfo positionMethod, string ifaceToken, DebugData.SymbolInfo[] missingMethods, SourceFileSession service)
	{
		this.buffer = buffer;
		this.textView = textView;
		this.cursorPosition = cursorPosition;
		this.ifaceBind = ifaceBind;
		this.positionMethod = positionMethod;
		this.ifaceToken = ifaceToken;
		this.missingMethods = missingMethods;
		this.service = service;
	}

	/// <summary>
	/// The tag span runs from cursorPosition for ifaceToken.Length characters, and the edit's
	/// position relative to that span picks the action: Insert at a remapped span, None, or
	/// Navigate for every other position, each with an empty result except Insert.
	/// </summary>
	public SmartTagAction Resolve(ITextBuffer textBuffer, TextChange change, out SpanResult result)
	{
		TextBufferUtilities.SpanPosition position = TextBufferUtilities.ClassifySpanPosition(new SourceRange(cursorPosition, cursorPosition.AddChars(ifaceToken.Length)), change);
		// An edit before the token (Within, as ClassifySpanPosition names it) only shifts it, so
		// the position is remapped and the tag is re-inserted at the new span.
		if (position == TextBufferUtilities.SpanPosition.Within)
		{
			cursorPosition = TextBufferUtilities.MapCoordinates(cursorPosition, change);
			result = new SpanResult { Span = TextBufferUtilities.CreateFlatSpan(cursorPosition, ifaceToken.Length, textBuffer) };
			return SmartTagAction.Insert;
		}

		// For an edit After the span, None is returned and the stored position is left as it is.
		if (position == TextBufferUtilities.SpanPosition.After)
		{
			result = default(SpanResult);
			return SmartTagAction.None;
		}

		result = default(SpanResult);
		return SmartTagAction.Navigate;
	}

	/// <summary>
	/// Both ends are inclusive: with the token at column 10 and length 6, columns 10 through 16
	/// match, so a caret just past the last character still counts.
	/// </summary>
	public bool CanResolveAt(SourceCoordinates cursorPos)
	{
	    if (cursorPos < cursorPosition || cursorPos > cursorPosition.AddChars(ifaceToken.Length))
			return false;

		return true;
	}

	public bool IsEphemeral { get { return false; } }

	/// <summary>
	/// A new pair is built on every read: the first writes declarations plus out-of-class
	/// definitions, and the second writes inline bodies.
	/// </summary>
	public IEnumerable<IUniversalSmartTagAction> Actions { get { return new IUniversalSmartTagAction[] { new ImplementAction(this, false), new ImplementAction(this, true) }; } }
	public void Dispose()
	{
	}		

	/// <summary>
	/// With inline true, empty bodies go inside the class; with false, declarations ending in ';'
	/// go in the class and qualified definitions go to the counterpart file.
	/// </summary>
	internal void ApplyImplementation(bool inline)
	{
		try
		{
			// The implementation site is looked up again in this fresh parse rather than taken
			// from the constructor's ifaceBind, which the local of the same name hides here.
			DebugData refFile = service.GetSemanticInfo(ParseFlags.Symbols | ParseFlags.Functions | ParseFlags.ParseTree | ParseFlags.LineTables, true);
			if (refFile == null || refFile.Jumps == null || refFile.Classes == null || refFile.ParseTree == null)
				throw new Exception("Cannot fetch entity range information block");
			
			SourceText fileContents = service.CodeEngine.GetSourceText(service.FilePath); 
			if (fileContents == null)
				throw new Exception("Cannot fetch file contents for " + service.FilePath);

			int offset;
			int foundOffset;
			Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(textView.GetNearestPosition(cursorPosition.Line, cursorPosition.CharOffset, out offset, out foundOffset));

			// The view gives a character offset while parse-tree sites and scope ranges use byte
			// offsets, so it is converted before matching; the class end is converted back to
			// characters below.
			offset = fileContents.CharToByteIndex(offset);

			// Find returns the default site when no offset matches, and that default's null
			// MissingMethods is what the next check catches.
			var ifaceBind = CollectionHelpers.Find<DebugData.ParseTreeNodes.ImplementationSite>(refFile.ParseTree.Sites, x => x.Offset == offset, default(DebugData.ParseTreeNodes.ImplementationSite));
			if (ifaceBind.MissingMethods == null)
				throw new Exception("Interface reference no longer exists");

			DebugData.LineTable.LineRange classBlock = refFile.FindScope(offset);
			if (!classBlock.IsValid())
				throw new Exception("Cannot locate class bounds");

			// classBlock.End is a byte offset that must land exactly on the class's closing brace
			// in the character text.
			int insertFooterAt = fileContents.ByteToCharIndex(classBlock.End);
			if (insertFooterAt >= fileContents.Text.Length)
				throw new Exception("Cannot locate end of class");
			if (fileContents.Text[insertFooterAt] != '}')
				throw new Exception("Class declaration does not end with '}'");

			DebugData.SymbolInfo className = refFile.GetSymbol(classBlock.ScopeId);
			if (className.Name == null)
				throw new Exception("Cannot determine full class name");

			int indexOfLastOffset = insertFooterAt - 1;

			// Locate the beginning of the line containing the closing brace. This is needed to determine the baseline indentation of the class
			int baseIndentationEnd = -1;
			// A non-blank character before the brace means the brace shares its line with other
			// text, so the insertion point is the brace itself.
			for (; indexOfLastOffset > 0 && fileContents.Text[indexOfLastOffset] != '\n'; indexOfLastOffset--)
			    if (fileContents.Text[indexOfLastOffset] != ' ' && fileContents.Text[indexOfLastOffset] != '\t' && baseIndentationEnd == -1)
			        baseIndentationEnd = insertFooterAt;
			// When only blanks precede the brace, insertion starts at the first character of its
			// line; for example, with a newline at index 40 and the brace at 45, the loop stops at
			// 40 and this gives 41.
			if (baseIndentationEnd == -1)
				baseIndentationEnd = indexOfLastOffset + 1;

			// The whitespace leading the brace's line is the class's base indentation; when block
			// contents are indented but braces are not, one level is added so members sit deeper
			// than the brace.
			string baseIndentation = IndentationHelper.GetLeadingWhitespace(fileContents.Text.Substring(indexOfLastOffset + 1));
			if (service.ServiceObject.Settings.Formatting.Indentation.IndentBlockContents && !service.ServiceObject.Settings.Formatting.Indentation.IndentBraces)
				IndentationHelper.Indent(ref baseIndentation, service.IndentSize, service.UseTabs);

			System.Collections.Generic.Dictionary<uint, InterfaceGroup> requestedInterfaceClasses
				= new System.Collections.Generic.Dictionary<uint, InterfaceGroup>();
			System.Collections.Generic.Dictionary<string, SourceFileInfo> requestedInterfaces = new System.Collections.Generic.Dictionary<string, SourceFileInfo>();
			//First, collect all interface methods that are being re-implemented and divide them into files that they are defined in
			foreach (uint token in ifaceBind.MissingMethods)
			{
				DebugData.FunctionInfo methods = refFile.GetFunction(token);
				// An owner id of uint.MaxValue marks a function with no owning type; such methods
				// are skipped, as are owners with no name or no source file.
				if (methods.OwnerId == uint.MaxValue)
					continue;

				InterfaceGroup ifaceClassData;
				if (!requestedInterfaceClasses.TryGetValue(methods.OwnerId, out ifaceClassData))
				{
					DebugData.SymbolInfo ifaceRefEntry = refFile.GetSymbol(methods.OwnerId);
					if (ifaceRefEntry.Name == null)
						continue;

					SymbolLookup file = service.GetEntityMetadata(methods.OwnerId, ifaceRefEntry.Name, false);
					if (file.File == null)
						continue;

					SourceFileInfo existingInterface;
					// Interfaces declared in the same file share one SourceFileInfo, so that file
					// is loaded and indexed only once.
					if (!requestedInterfaces.TryGetValue(file.File, out existingInterface))
						existingInterface = requestedInterfaces[file.File] = new SourceFileInfo(file.File);

					ifaceClassData = requestedInterfaceClasses[methods.OwnerId] = new InterfaceGroup(file, existingInterface);
				}

				DebugData.SymbolInfo method = refFile.GetSymbol(token); // And this interface method's name
				if (method.Name != null) // Add it to the list of interface methods to be re-implemented
					ifaceClassData.AddMember(method);
			}

			List<DeclarationParts> methodDeclarations = new List<DeclarationParts>();
			foreach (var refiface in requestedInterfaceClasses.Values) // Now load each of the interface files and attach definitions to the methods we need to re-implement
			{
				refiface.SourceFile.LoadFileInfo(service.MasterTU, service.CodeEngine);
				// Members yields symbols sorted by full name, so the stubs within one interface
				// come out in alphabetical order.
				foreach (DebugData.SymbolInfo ifaceMethodList in refiface.Members)
				{
					// A method whose declaration is not found in the file is dropped without
					// notice; only an empty total triggers the message below.
					DeclarationParts methodStatement = refiface.SourceFile.FindImplementation(ifaceMethodList);
					if (methodStatement != null)
						methodDeclarations.Add(methodStatement);
				}
			}

			if (methodDeclarations.Count == 0)
			{
				System.Windows.Forms.MessageBox.Show("No unimplemented methods found", "Information", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
				return;
			}

			List<string> code = new List<string>();
			List<string> drivers = new List<string>();
			foreach (var method in methodDeclarations)
			{
				// Each declaration is rendered at the base indentation and marked override; inline
				// mode adds an empty body, otherwise a ';' ends it.
				DeclarationParts.StubWriter output = method.Format(service.ServiceObject, method.IsMultiline, service.IndentSize, service.UseTabs, DeclarationParts.RenderMode.Declaration, baseIndentation);
				output.Append(" ", "override");
				if (inline)
					AddDoubleNewline(output);
				else
					output.Append("", ";");
				code.AddRange(output.ToLines());

				if (!inline)
				{
					// PrefixNames alters the shared DeclarationParts, so it runs only after the
					// in-class declaration is rendered; the definition then carries the class's
					// full name, as in 'Widget::Draw', with no indentation.
					method.PrefixNames(className.GetFullName() + "::");
					DeclarationParts.StubWriter output2 = method.Format(service.ServiceObject, method.IsMultiline, service.IndentSize, service.UseTabs, DeclarationParts.RenderMode.Implementation, "");
					AddDoubleNewline(output2);
					drivers.AddRange(output2.ToLines());
				}
			}

			int lineToInsertAt, colToInsertAt;
			// baseIndentationEnd is a character index into the whole buffer, turned here into the
			// line and column where the declarations go.
			Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(textView.GetLineAndColumn(baseIndentationEnd, out lineToInsertAt, out colToInsertAt));
			// Lines are inserted at the start of the closing brace's line, or at the brace when
			// other text shares its line, pushing the brace down below them.
			TextBufferUtilities.InsertLinesIntoView(service.ServiceObject, service.FilePath, lineToInsertAt, code.ToArray(), colToInsertAt);

			if (!inline)
			{
				string driverSourceFile = service.GetCounterpartFile(true);
				// The counterpart file receives the definitions with line -1 and column 0 rather
				// than a position computed from its contents.
				TextBufferUtilities.InsertLinesIntoView(service.ServiceObject, driverSourceFile, -1, drivers.ToArray(), 0);
			}

			// The tag removes itself only after all insertions have succeeded; on an exception it
			// stays and the error is reported.
			service.SmartTags.RemoveDynamicTag(this);
		}
		catch (System.Exception ex)
		{
			CppLanguageServiceObject.ReportException(ex, true);
		}
	}

	/// <summary>
	/// Unless the function newline setting is Remove, the opening brace goes on its own line;
	/// either way an empty '{' and '}' pair follows, each ending a line.
	/// </summary>
	private void AddDoubleNewline(DeclarationParts.StubWriter output)
	{
		if (service.ServiceObject.Settings.Formatting.NewLines.Functions != StatementFormattingSettings.NewLineMode.Remove)
			output.NewLine();

		output.Append(" ", "{");
		output.NewLine();
		output.Append(null, "}");
		output.NewLine();
	}

	private class ImplementAction : IUniversalSmartTagAction
	{
		private readonly ImplementInterfaceSmartTag owner;
		private readonly bool inline;
		public ImplementAction(ImplementInterfaceSmartTag owner, bool inline)
		{
			this.owner = owner;
			this.inline = inline;
		}

		public void Invoke()
		{
			owner.ApplyImplementation(inline);
		}

		public bool Enabled { get { return true; } }
		/// <summary>
		/// For a token 'IStream' this gives "Implement 'IStream'" or "Implement 'IStream' inline".
		/// </summary>
		public string Text { get { return "Implement '" + owner.ifaceToken + "'" + (inline? " inline" : ""); } }
		public System.Drawing.Image Image{get{ return global::VisualGDBLanguageServices.Resources.bulb16; }}
		public IUniversalSmartTagAction[] NestedActions { get { return null; } }
	}

	private class SourceFileInfo
	{
		public string FileName;
		private DebugData data;
		private SourceText contents;
		/// <summary>
		/// Maps each symbol's Id to its key in data.Symbols, the same key that indexes
		/// data.Jumps.Scopes.
		/// </summary>
		private Dictionary<string, uint> tokensById = new Dictionary<string, uint>();

		public SourceFileInfo(string fileName)
		{
			FileName = fileName;
		}

		public override string ToString()
		{
			return FileName;
		}

		/// <summary>
		/// Loads only once: a non-null data skips the work, so calls from several groups sharing
		/// this file cost nothing after the first.
		/// </summary>
		public void LoadFileInfo(DocumentHandle document, ProjectJalsaVioBackend backend)
		{
			if (data == null)
			{
				data = backend.GetRdbDataBlock(document, FileName, ParseFlags.Symbols | ParseFlags.Functions | ParseFlags.LineTables, true);
				contents = backend.GetSourceText(FileName);
				if (data.Symbols == null || data.Jumps == null)
					throw new Exception("Cannot extract advanced RDB info for " + FileName);

				// Keyed by the symbol's unique id, so overloads sharing a name each keep their own
				// token.
				foreach (KeyValuePair<uint, DebugData.SymbolInfo> pair in data.Symbols)
					tokensById[pair.Value.Id] = pair.Key;
			}
		}

		/// <summary>
		/// Returns null when the symbol is not in this file or has no valid scope range. The range
		/// is in bytes, so the declaration is decoded as UTF-8 from the raw bytes and parsed as
		/// standalone text starting at (0,0).
		/// </summary>
		public DeclarationParts FindImplementation(DebugData.SymbolInfo symbol)
		{
			uint token;
			if (!tokensById.TryGetValue(symbol.Id, out token))
				return null;

			DebugData.LineTable.LineRange range;
			if (!data.Jumps.Scopes.TryGetValue(token, out range) || !range.IsValid())
				return null;

			return DeclarationParts.Parse(Encoding.UTF8.GetString(contents.Bytes, range.Start, range.End - range.Start), new SourceCoordinates(0, 0), symbol.GetQualifiedName(), false, false);
		}
	}

	private class InterfaceGroup
	{
		public readonly SymbolLookup Declaration;
		private bool sorted;
		public readonly SourceFileInfo SourceFile;
		private readonly List<DebugData.SymbolInfo> members = new List<DebugData.SymbolInfo>();

		public InterfaceGroup(SymbolLookup declaration, SourceFileInfo sourceFile)
		{
			Declaration = declaration;
			SourceFile = sourceFile;
		}

		public void AddMember(DebugData.SymbolInfo member)
		{
			members.Add(member);
			// Clearing the flag makes the next read of Members sort again.
			sorted = false;
		}

		public IEnumerable<DebugData.SymbolInfo> Members
		{
			get
			{
				// Sorting is lazy and in place, done on the first read after any addition.
				if (!sorted)
					members.Sort((x, y) => x.GetFullName().CompareTo(y.GetFullName()));
				sorted = true;
				return members;
			}
		}

		public override string ToString()
		{
			return Declaration.GetQualifiedName();
		}
	}
}
