/*
 * Creates view taggers for refactoring marker tags, but only for buffers of one C/C++ content
 * type; other buffers get no tagger. The factory looks up or creates the shared backend for the
 * view and buffer and wraps it in a RefactorTagger. Any exception is logged and also yields no
 * tagger.
 */
using System;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text.Tagging;

[Export(typeof(IViewTaggerProvider))]
[ContentType("text")]
[TagType(typeof(RefactorTag))]
[Name("VisualKernel rename smart tag provider")]
public class RenameHighlightTaggerProvider : IViewTaggerProvider
{
	public ITagger<T> CreateTagger<T>(ITextView textView, Microsoft.VisualStudio.Text.ITextBuffer buffer) where T : ITag
	{
		try
		{
			string ct = buffer.ContentType.TypeName;
			Diagnostics2.EditorExtensionLog.Debug("RenameHighlightSmartTaggerProvider: creating tagger for " + ct + "...");
			// An exact string match on the content type name; every other content type, including
			// ones derived from it, returns null here.
			if (ct != "C/C++ (VisualKernel)")
				return null;
			// The cast gives null when T is not a tag type RefactorTagger implements, so a request
			// for another tag type gets no tagger.
			var tagger = RefactorTaggerFactory.CreateTagger(textView, buffer) as ITagger<T>;
			if (tagger != null)
				Diagnostics2.EditorExtensionLog.Debug("RenameHighlightSmartTaggerProvider: created tagger for " + ct + "...");
			return tagger;
		}
		catch (Exception Ex)
		{
			Diagnostics2.EditorExtensionLog.Error(Ex, "RenameHighlightSmartTaggerProvider: failed to create a smart tagger");
			return null;
		}
	}
}

class RefactorTaggerFactory
{
	public static object CreateTagger(ITextView textView, Microsoft.VisualStudio.Text.ITextBuffer buffer)
	{
		var backend = SmartTagBackend.GetOrCreate(textView, buffer);
		// A missing backend gives no tagger rather than one with nothing to read from.
		if (backend == null)
			return null;
		return new RefactorTagger(backend);
	}
}
