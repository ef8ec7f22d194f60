using System;
using System.Linq;
using Microsoft.VisualStudio.TextManager.Interop;
using ZalmeZa;

/// <summary>
/// Completion list over the methods of a class declaration; each item, once chosen, writes an
/// override declaration into the current line and a body stub either inline or in the counterpart
/// file.
/// </summary>
class OutOfLineMethodDefinition : CompletionListBase {
	private readonly ClassDeclaration.MethodInfo[] _virtuals;

	private readonly string _base;

	public OutOfLineMethodDefinition(SourceFileSession session, int start, int length, ClassDeclaration declaration) :
		base(session, start, length) {
		var list = declaration.Methods.ToList();
		// Items are held in name order, so every index passed to the getters and to TryComplete
		// refers to this sorted array.
		list.Sort((x, y) => x.Name.CompareTo(y.Name));

		_base = declaration.Name;
		_virtuals = list.ToArray();
	}

	public override int Count => _virtuals.Length;

	public override int FilterFlagCount => 0;

	public override bool SupportsFilters => true;

	protected override bool IsFilterable => false;

	public override string GetItemInfo(int
		index,
		bool selected,
		out string tooltip,
		out string details,
		out EventHandler
		handler)
	{
		tooltip = null;
		details = null;
		handler = null;
		return _virtuals[index].DeclarationText;
	}

	public override string GetDescription(int index) {
		// For a method Foo with parameters a and b this yields "Foo(a,b)"; an unnamed parameter
		// leaves an empty slot between commas.
		return _virtuals[index].Name + "(" + string.Join(",", _virtuals[index].Parameters.Select(x => x.Name).ToArray()) + ")";
	}

	public override int GetImageIndex(int index) {
		return 72;
	}

	public override string GetInsertText(int index) {
		return _virtuals[index].Name;
	}

	public override bool IsInaccessible(int index) {
		return false;
	}

	public override bool IsInherited(int index) {
		return true;
	}

	protected override int GetItemBitIndex(int index) {
		return 0;
	}

	private class BodyWriter {
		public ClassDeclaration.MethodInfo Info;

		public BodyWriter(ClassDeclaration.MethodInfo info) {
			this.Info = info;
		}

		/// <summary>
		/// When flag bit 1 is clear, the body is one indented call to the class's method, prefixed
		/// with "return" unless flag bit 2 is set. For example, Draw on Base with parameters x and
		/// an unnamed one and flags 0 gives "return Base::Draw(x, arg2);".
		/// </summary>
		public void WriteBody(DeclarationParts.StubWriter writer) {
			writer.Append(" ", "{");

			if ((this.Info.Flags & 1) != 1) {
				writer.Indent();

				writer.NewLine();
				if ((this.Info.Flags & 2) != 2) {
					writer.Append(null, "return");
					writer.Append(" ", this.Info.ClassName);
				} else writer.Append(null, this.Info.ClassName);

				writer.Append(null, "::");
				writer.Append(null, this.Info.Name);
				writer.Append(null, "(");

				for (var i = 0; i < this.Info.Parameters.Length; ++i) {
					var argName = this.Info.Parameters[i].Name;
					// Unnamed parameters get positional names so the forwarded call still
					// compiles, such as arg2 for the second.
					if (string.IsNullOrEmpty(argName)) argName = "arg" + (i + 1);

					if (i != 0) {
						writer.Append(null, ",");
						writer.Append(" ", argName);
					} else writer.Append(null, argName);
				}

				writer.Append(null, ")");
				writer.Append(null, ";");

				// Outdent comes before the final NewLine so the closing brace returns to the
				// signature's level.
				writer.Outdent();
			}

			writer.NewLine();
			writer.Append(null, "}");
			writer.NewLine();
		}
	}

	/// <summary>
	/// Completion
	/// </summary>
	public override bool TryComplete(IVsTextView
		view,
		string text,
		int index,
		int position,
		char typedChar,
		out string
		result)
	{
		var method = _virtuals[index];
		var decl = DeclarationParts.Parse(method.DeclarationText, new SourceCoordinates(0, 0), method.Name, false, false);

		// Reads the line at FormHeight up to the start of the next line.
		view.GetTextStream(FormHeight, 0, FormHeight + 1, 0, out var line); //extract maimed base method signature until end of line

		// If no text comes back, this falls back to an empty line, so the indentation and the
		// clearing step below still work.
		line = line?.TrimEnd('\r', '\n').TrimEnd() ?? "";
		// The typed line's leading whitespace is reused so the generated declaration lines up with
		// it.
		var ident = IndentationHelper.GetLeadingWhitespace(line);

		var writer = decl.Format(Services.ServiceObject, decl.IsMultiline, Services.IndentSize, Services.UseTabs, DeclarationParts.RenderMode.Declaration, ident); //print virtual method signature	

		writer.Append(" ", "override");

		var overrideImplTarget = Services.GetCounterpartFile(true);
		// A counterpart path equal to the current file counts as none, so the body is written
		// inline.
		if (overrideImplTarget == Services.FilePath)
			overrideImplTarget = null;

		var builder = new BodyWriter(method);
		string[] forStubImpl = null;
		if (overrideImplTarget == null) {
			if (Services.ServiceObject.Settings.Formatting.NewLines.Functions != CppEngine.Statements.StatementFormattingSettings.NewLineMode.Remove) writer.NewLine();
			builder.WriteBody(writer);
		} else {
			// With a separate target, the in-class declaration ends with ";". The _base-qualified
			// definition is built separately for the counterpart file.
			writer.Append("", ";");

			decl.PrefixNames(_base + "::");
			var target = decl.Format(Services.ServiceObject, decl.IsMultiline, Services.IndentSize, Services.UseTabs, DeclarationParts.RenderMode.Implementation, "");
			if (Services.ServiceObject.Settings.Formatting.NewLines.Functions != CppEngine.Statements.StatementFormattingSettings.NewLineMode.Remove)
				target.NewLine(); //add newline after signature of method because default printing didn't have it
			builder.WriteBody(target);
			forStubImpl = target.ToLines();
		}

		// Blank lines are dropped from both ends, with trailing ones first, so no empty lines are
		// inserted around the declaration.
		string[] forTarget = writer.ToLines().AsEnumerable().Reverse().SkipWhile(x => x.Trim() == "").Reverse().SkipWhile(x => x.Trim() == "").ToArray();

		// The partly typed text is cleared before the generated lines are inserted at the same
		// line.
		view.ReplaceTextOnLine(FormHeight, 0, line.Length, "", 0);

		TextBufferUtilities.InsertLinesIntoView(Services.ServiceObject, Services.FilePath, FormHeight, forTarget, 0); //put virtual method start

		if (forStubImpl != null && overrideImplTarget != null)
			TextBufferUtilities.InsertLinesIntoView(Services.ServiceObject, overrideImplTarget, -1, forStubImpl, 0); //stub method body

		// The edits have already been made to the buffers, so no result text is returned.
		result = null;
		return true;
	}
}
