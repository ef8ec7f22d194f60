/*
 * Provides a smart tag on an interface name in a C++ class declaration that writes declarations
 * for the interface members listed in the matching override entry. TryLocateTag and
 * ContainsPosition keep the tag's span, myPosition plus myName.Length characters, in step with
 * buffer edits. Either ImplementAction calls ImplementInterfaceMembers, which refetches the
 * outline, groups member ids by parent interface, loads each interface through a shared
 * InterfaceSource and parses the member signatures. The rendered lines go before the class's
 * closing brace. In the non-inline case empty out-of-line bodies also go to the companion file,
 * and after the insertions the tag removes itself from the session's manager.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Linq;

using System.Windows.Forms;

using CppEngine.Statements;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;
using ZalmeZa;
using GalleRio;

#region "+ SmartTag - Implement Interface"

class ImplementInterfaceSmartTag : ActiveSmartTag, ISmartTagHost, IUniversalSmartTag, IDisposable
{
	#region "+ Constructor"

	public ImplementInterfaceSmartTag(Microsoft.VisualStudio.Package.Source buffer, IVsTextView view, SourceCoordinates position, CallGraph.OverrideBlock.OverrideEntry entry, CallGraph.IdentifierName interfaceName, string name, CallGraph.IdentifierName[] additionalNames, SourceFileSession session)
	{
		myBuffer = buffer;
		myView = view;
		myPosition = position;
		myEntry = entry;
		myInterfaceName = interfaceName;
		myName = name;
		myAdditionalNames = additionalNames;
		mySession = session;
	}

	#endregion

	#region "+ Locate tag"

	public ChangeStatus TryLocateTag(Microsoft.VisualStudio.Package.Source buffer, ISourceText change, out SpanUpdate update)
	{
		// The tag's span starts at myPosition and covers myName.Length characters; it is compared
		// with the edited range.
		TextBufferHelpers.SpanRelation relation = TextBufferHelpers.CompareSpan(new SourceSpan(myPosition, myPosition.AddChars(myName.Length)), change);
		// On an Overlapping relation the position is remapped through the change and reported as a
		// flat span of the same length, so the tag moves with its text.
		if (relation == TextBufferHelpers.SpanRelation.Overlapping)
		{
			myPosition = TextBufferHelpers.MapPosition(myPosition, change);
			update = new SpanUpdate { Span = TextBufferHelpers.ToFlatSpan(myPosition, myName.Length, buffer) };
			return ChangeStatus.Moved;
		}
		// An Enclosing relation reports the tag as Removed; every other relation leaves it
		// Unchanged with a default update.
		if (relation == TextBufferHelpers.SpanRelation.Enclosing)
		{
			update = default(SpanUpdate);
			return ChangeStatus.Removed;
		}
		update = default(SpanUpdate);
		return ChangeStatus.Unchanged;
	}

	#endregion

	#region "+ Check position"

	public bool ContainsPosition(SourceCoordinates pt)
	{
		// Both bounds are inclusive, so the position just past the last character of the name
		// still counts as inside the tag.
		if (pt < myPosition || pt > myPosition.AddChars(myName.Length)) return (false);
		return (true);
	}

	#endregion

	#region "+ Implement Properties"

	public bool IsEphemeral { get { return false; } }

	public IEnumerable<IUniversalSmartTagAction> Actions
	{
		get
		{
			// The first action writes in-class declarations plus out-of-line bodies; the second
			// writes bodies inside the class.
			return new IUniversalSmartTagAction[]
				{
					new ImplementAction(this, false),
					new ImplementAction(this, true),
				};
		}
	}

	public void Dispose()
	{
	}

	#endregion

	#region "Private data"

	Microsoft.VisualStudio.Package.Source myBuffer;
	IVsTextView myView;
	SourceCoordinates myPosition;
	CallGraph.OverrideBlock.OverrideEntry myEntry;
	CallGraph.IdentifierName myInterfaceName;
	string myName;
	CallGraph.IdentifierName[] myAdditionalNames;
	SourceFileSession mySession;

	#endregion

	/// <summary>
	/// Inserts declarations of the unimplemented interface methods into the current class.
	/// </summary>
	internal void ImplementInterfaceMembers(bool inline)
	{
		// Each failing step throws, and the exception goes to CppLanguageEngine.ReportException; a
		// failure before the insertions leaves both files untouched.
		try
		{
			// All four outline blocks are needed below: ranges for the class bounds, names and
			// overrides for the member list.
			CallGraph outline = mySession.GetOutline(DeclarationFlags.Names | DeclarationFlags.Ranges | DeclarationFlags.Overrides, true);
			if (outline == null || outline.EntityRanges == null || outline.IdentifierBlock == null || outline.Overrides == null)
				throw new Exception("Cannot fetch entity range information block");
			JalsaVioBackend.SourceText text = mySession.ParserBackend.LoadSourceText(mySession.FilePath);
			if (text == null)
				throw new Exception("Cannot fetch file contents for " + mySession.FilePath);

			int line, column;
			// The view's nearest line goes through text.ToCharOffset, and the result is the key
			// matched against override Line values and passed to FindRangeAtLine.
			ErrorHandler.ThrowOnFailure(myView.GetNearestPosition(myPosition.Line, myPosition.CharOffset, out line, out column));
			line = text.ToCharOffset(line);

			// Find the current override reference
			CallGraph.OverrideBlock.OverrideEntry entry = outline.Overrides.Entries.FirstOrDefault((p) => p.Line == line);

			// An entry without member ids means the interface reference on that line is gone.
			if (entry.MemberIds == null)
				throw new Exception("Interface reference no longer exists");

			CallGraph.EntityRangeBlock.EntityRange classRange = outline.FindRangeAtLine(line);
			if (!classRange.IsValid()) throw new Exception("Cannot locate class bounds");

			// The class range's end, as a byte offset, must be in bounds and point at the closing
			// '}'.
			int closeBrace = text.ToByteOffset(classRange.End);
			if (closeBrace >= text.Text.Length)
				throw new Exception("Cannot locate end of class");
			if (text.Text[closeBrace] != '}')
				throw new Exception("Class declaration does not end with '}'");
			CallGraph.IdentifierName className = outline.GetName(classRange.EntityId);
			if (className.Name == null)
				throw new Exception("Cannot determine full class name");
			int startingPoint = closeBrace - 1;
			int endingPoint = -1;
			// Walks back from just before the closing brace to the start of its line; a non-blank
			// character before the brace means the brace shares its line with other text, so
			// endingPoint becomes the brace itself.
			while (startingPoint > 0 && text.Text[startingPoint] != '\n')
			{
				if (text.Text[startingPoint] != ' '
					&& text.Text[startingPoint] != '\t'
					&& endingPoint == -1)
					endingPoint = closeBrace;
				startingPoint--;
			}
			// If only spaces or tabs precede the brace on its line, insertion starts at that
			// line's first character, so the new lines go above the brace line. Example: newline
			// at 99 and "    }" at 100 to 104 gives endingPoint 100. Otherwise the lines go in at
			// the brace itself.
			if (endingPoint == -1)
				endingPoint = startingPoint + 1;

			// check indentation of closing bracket
			string closeWhitespace = IndentationHelper.LeadingWhitespace(text.Text.Substring(startingPoint + 1));
			if (mySession.Host.Settings.Formatting.Indentation.IndentBlockContents && !mySession.Host.Settings.Formatting.Indentation.IndentBraces)
				IndentationHelper.ApplyIndent(ref closeWhitespace, mySession.IndentSize, mySession.UseTabs);

			// Examine all interfaces
			Dictionary<uint, ImplementedInterface> interfaces = new Dictionary<uint, ImplementedInterface>();
			Dictionary<string, InterfaceSource> sources = new Dictionary<string, InterfaceSource>();

			foreach (uint memberId in entry.MemberIds)
			{
				CallGraph.EntityMetadata metadata;
				// Members without metadata, or whose parent is uint.MaxValue, are skipped.
				if (!outline.GetMetadata().TryGetValue(memberId, out metadata) || metadata.ParentId == uint.MaxValue) continue;

				ImplementedInterface iface;
				if (!interfaces.TryGetValue(metadata.ParentId, out iface))
				{
					CallGraph.IdentifierName parentName = outline.GetName(metadata.ParentId);
					if (parentName.Name == null) continue;
					// An unresolved parent only skips this member; nothing is cached, so the next
					// member with the same parent tries to resolve it again.
					NodeUpdate target = mySession.FindTargetSymbol(new CallGraph.BlockData.BlockInfo.LinkedSymbol((int)metadata.ParentId, 0), parentName);
					if (target.Name == null) continue;

					InterfaceSource source;
					if (!sources.TryGetValue(target.Name, out source))
						source = sources[target.Name] = new InterfaceSource(target.Name);
					iface = interfaces[metadata.ParentId] = new ImplementedInterface(target, source);
				}

				// locate method in interface
				CallGraph.IdentifierName memberName = outline.GetName(memberId);
				if (memberName.Name != null) iface.AddMethod(memberName);
			}

			// find unimplemented methods
			List<ParsedSignature> toAdd = new List<ParsedSignature>();
			foreach (ImplementedInterface iface in interfaces.Values)
			{
				// Initialize throws when the interface's names or ranges are missing, and that
				// ends the whole operation.
				iface.source.Initialize(mySession.MasterTu, mySession.ParserBackend);
				foreach (CallGraph.IdentifierName method in iface.Methods)
				{
					ParsedSignature found = iface.source.BuildMember(method);
					if (found != null) toAdd.Add(found);
				}
			}

			if (toAdd.Count == 0)
			{
				MessageBox.Show("No unimplemented methods found", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
				return;
			}
			List<string> lD = new List<string>();
			List<string> lDnotInline = new List<string>();
			foreach (ParsedSignature l_1 in toAdd)
			{
				// Each signature is rendered in Full mode with closeWhitespace as its base indent,
				// then gets " override" and either an empty body or a ';'.
				ParsedSignature.LineBuilder l_2 = l_1.Render(mySession.Host, l_1.IsMultiline, mySession.IndentSize, mySession.UseTabs, ParsedSignature.EmitMode.Full, closeWhitespace);
				l_2.AppendToken(" ", "override");
				if (inline)
					AddBlock(l_2);
				else
					l_2.AppendToken("", ";");
				lD.AddRange(l_2.Finish());

				// also add it as it would appear out-of-line
				if (!inline)
				{
					// PrependToNames changes l_1 itself, so it runs only after the in-class
					// rendering; a member Draw of class Widget becomes Widget::Draw.
					l_1.PrependToNames(className.GetFullName() + "::");
					// Inline mode with an empty base indent gives a top-level definition with an
					// empty body.
					ParsedSignature.LineBuilder l_3 = l_1.Render(mySession.Host, l_1.IsMultiline, mySession.IndentSize, mySession.UseTabs, ParsedSignature.EmitMode.Inline, "");
					AddBlock(l_3);
					lDnotInline.AddRange(l_3.Finish());
				}
			}

			int l_4, l_5;
			// endingPoint, an offset in the loaded text, is turned into a line and column for the
			// insertion.
			ErrorHandler.ThrowOnFailure(myView.GetLineAndColumn(endingPoint, out l_4, out l_5));
			TextBufferHelpers.InsertLinesIntoFile(mySession.Host, mySession.FilePath, l_4, lD.ToArray(), l_5);

			if (!inline)
			{
				string fileName2 = mySession.GetCompanionFile(true);
				// The out-of-line bodies go to the file from GetCompanionFile(true), with line -1
				// and column 0.
				TextBufferHelpers.InsertLinesIntoFile(mySession.Host, fileName2, -1, lDnotInline.ToArray(), 0);
			}

			// The tag is removed only after every insertion succeeds.
			mySession.SmartTagManager.RemoveDynamicTag(this);
		}
		catch (Exception EE)
		{
			CppLanguageEngine.ReportException(EE, true);
		}
	}

	/// <summary>
	/// Appends an empty implementation block
	/// </summary>
	void AddBlock(ParsedSignature.LineBuilder builder)
	{
		// Unless the function newline mode is SameLine, the '{' goes on its own line; either way
		// an empty "{ }" pair spanning two lines follows.
		if (mySession.Host.Settings.Formatting.NewLines.Functions != StatementFormattingSettings.NewLineMode.SameLine)
			builder.NewLine();
		builder.AppendToken(" ", "{");
		builder.NewLine();
		builder.AppendToken(null, "}");
		builder.NewLine();
	}

	/// <summary>
	/// Binds the tag to one mode: always enabled, labelled with the tag name plus " inline" for the
	/// inline mode.
	/// </summary>
	private class ImplementAction : IUniversalSmartTagAction
	{
		ImplementInterfaceSmartTag owner;
		bool inline;

		public ImplementAction(ImplementInterfaceSmartTag owner, bool inline)
		{
			this.owner = owner;
			this.inline = inline;
		}

		public void Invoke()
		{
			owner.ImplementInterfaceMembers(inline);
		}

		public bool Enabled { get { return true; } }

		public string Text
		{
			get
			{
				return "Implement '" + owner.myName + "'" + (inline ? " inline" : "");
			}
		}

		public System.Drawing.Image Image
		{ get { return CppLanguageService.Properties.Resources.bulb16; } }
	}

	/// <summary>
	/// Holds one interface's declaration data, loaded on first use and shared by every parent that
	/// resolves to the same name.
	/// </summary>
	private class InterfaceSource
	{
		public string TypeName;
		CallGraph rdb;
		JalsaVioBackend.SourceText text;
		Dictionary<string, uint> members = new Dictionary<string, uint>();

		public InterfaceSource(string name) { TypeName = name; }

		public override string ToString()
		{
			return TypeName;
		}

		public void Initialize(FileIdentity masterTu, JalsaVioBackend backend)
		{
			// A second call returns at once, so each source is loaded only once. TypeName is
			// passed both as the RDB query and to LoadSourceText.
			if (rdb != null) return;
			rdb = backend.GetExtendedRdbData(masterTu, TypeName, DeclarationFlags.Names | DeclarationFlags.Ranges, true);
			text = backend.LoadSourceText(TypeName);
			if (rdb.Names == null || rdb.EntityRanges == null)
				throw new Exception("Cannot extract advanced RDB info for " + TypeName);

			// Add members of that class
			foreach (KeyValuePair<uint, CallGraph.IdentifierName> pair in rdb.Names)
				members[pair.Value.Key] = pair.Key;
		}

		public ParsedSignature BuildMember(CallGraph.IdentifierName method)
		{
			uint pu_id;
			// Returns null for members absent from the interface or without a valid range, and the
			// caller skips these.
			if (!members.TryGetValue(method.Key, out pu_id)) return null;
			CallGraph.EntityRangeBlock.EntityRange range;
			if (!rdb.EntityRanges.Ranges.TryGetValue(pu_id, out range) || !range.IsValid()) return null;
			// The declaration text is the UTF-8 decoding of the bytes from the range start to its
			// end, parsed under the simplified member name.
			return ParsedSignature.ParseSignature(Encoding.UTF8.GetString(text.Bytes, range.Start, range.End - range.Start), new SourceCoordinates(0, 0), CallGraph.IdentifierName.Simplify(method.Format(null)), false, false);
		}
	}

	/// <summary>
	/// Collects the member names for one parent interface; Methods sorts them by full name, and
	/// again after any later additions.
	/// </summary>
	private class ImplementedInterface
	{
		public readonly NodeUpdate interfaceInfo;
		bool sorted;
		public readonly InterfaceSource source;
		readonly List<CallGraph.IdentifierName> methods = new List<CallGraph.IdentifierName>();

		public ImplementedInterface(NodeUpdate info, InterfaceSource source)
		{
			this.interfaceInfo = info;
			this.source = source;
		}

		public void AddMethod(CallGraph.IdentifierName method)
		{
			methods.Add(method);
			sorted = false;
		}

		public IEnumerable<CallGraph.IdentifierName> Methods
		{
			get
			{
				if (!sorted)
					methods.Sort((c, b) => c.GetFullName().CompareTo(b.GetFullName()));
				sorted = true;
				return methods;
			}
		}

		public override string ToString()
		{
			return interfaceInfo.GetDisplayName();
		}
	}
}

#endregion
