/*
 * Supplies navigable symbols for VisualKernel C/C++ buffers. The provider makes one source per
 * view and adapts the WPF text view to an IVsTextView through the imported adapter service. For
 * each request, the source takes the CodeSource stored in the buffer's property bag and maps the
 * trigger span onto the current snapshot. It then builds a parse request at the start of that span
 * and runs the language service parse on the thread pool. The resulting scope, the view and the
 * symbol range become a CppNavigableSymbol. A missing piece or any exception ends in a null
 * result.
 */
using System;
using System.ComponentModel.Composition;
using System.Threading;
using System.Threading.Tasks;
using Diagnostics2;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Utilities;

[Export(typeof(INavigableSymbolSourceProvider))]
[NameAttribute("VisualKernel Navigable Symbol Source Provider")]
[ContentTypeAttribute("C/C++ (VisualKernel)")]
public class CppNavigableSymbolSourceProvider : INavigableSymbolSourceProvider
{
	public INavigableSymbolSource TryCreateNavigableSymbolSource(ITextView textView, Microsoft.VisualStudio.Text.ITextBuffer buffer)
	{
		INavigableSymbolSource result;
		try
		{
			string typeName = buffer.ContentType.TypeName;
			if (typeName != "C/C++ (VisualKernel)")
			{
				TraceLog.b("Not a CppEngine source. Skipping NavigableSymbolSource creation");
				result = null;
			}
			else if (this.editorAdaptersFactory == null)
			{
				// The catch just below logs this exception and turns it into a null result, so a
				// missing import never reaches the editor.
				throw new Exception("Missing IVsEditorAdaptersFactoryService!");
			}
			else
			{
				result = new CppNavigableSymbolSource(this.editorAdaptersFactory.GetViewAdapter(textView), buffer);
			}
		}
		catch (Exception e)
		{
			TraceLog.h(e, "Failed to create a NavigableSymbolSource");
			result = null;
		}
		return result;
	}

	[Import]
	internal IVsEditorAdaptersFactoryService editorAdaptersFactory = null;
}

internal class CppNavigableSymbolSource : INavigableSymbolSource, IDisposable
{
	public CppNavigableSymbolSource(IVsTextView textView, Microsoft.VisualStudio.Text.ITextBuffer buffer)
	{
		this.textView = textView;
		this.buffer = buffer;
	}

	public void Dispose()
	{
	}

	public async Task<INavigableSymbol> GetNavigableSymbolAsync(SnapshotSpan triggerSpan, CancellationToken cancellationToken)
	{
		try
		{
			if (!this.buffer.Properties.ContainsProperty(typeof(CodeSource)))
			{
				TraceLog.b("No backend client found. Could not create the PeekableItemSource");
			}
			else
			{
				CodeSource host = this.buffer.Properties.GetProperty<CodeSource>(typeof(CodeSource));
				if (host == null)
				{
					TraceLog.b("No source associated with " + this.buffer?.ToString() + ". Cannot create a peekable item source.");
				}
				else
				{
					TraceLog.b("Finding navigable symbols for " + this.buffer?.ToString());
					// Translating first makes the position used for the parse request refer to the
					// current snapshot.
					SnapshotSpan snapshotSpan = triggerSpan.TranslateTo(this.buffer.CurrentSnapshot, SpanTrackingMode.EdgeInclusive);
					CodeSource.CharRange symbolRange;
					Microsoft.VisualStudio.Package.ParseRequest parseRequest = host.CreateParseRequestAt(snapshotSpan.Start.Position, out symbolRange);
					// ParseSource runs off the calling thread through Task.Run, and if it throws,
					// the catch below logs the error and null is returned. The as cast gives a
					// null scope when the parser returns another AuthoringScope type.
					AuthoringScope scope = await Task.Run(() => host.LanguageService.ParseSource(parseRequest));
					// The range ends are inclusive: Start = 10 and End = 14 give length 5. The span is
					// built on the current snapshot, which may be newer than the one translated
					// above.
					return new CppNavigableSymbol(scope as CodeMapAuthoringScope, this.textView, new SnapshotSpan(this.buffer.CurrentSnapshot, symbolRange.Start, symbolRange.End - symbolRange.Start + 1));
				}
			}
		}
		catch (Exception e)
		{
			TraceLog.h(e, "AugmentPeekSession() failed");
		}
		return null;
	}

	private readonly IVsTextView textView;

	private Microsoft.VisualStudio.Text.ITextBuffer buffer;
}
