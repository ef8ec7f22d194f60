using System;
using System.ComponentModel.Composition;
using Diagnostics2;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion;
using Microsoft.VisualStudio.Text.Editor;

/// <summary>
/// Base of the C/C++ editor's async completion providers. GetOrCreate finds the CodeSource that the
/// language service keeps in the view's buffer properties and has the role's Create method build the
/// object once per view (kept in the view's properties under the role's interface, so each role has
/// its own object). A buffer without a CodeSource gets no object, and the editor leaves it to others.
/// </summary>
internal abstract class CppProviderBase<T> where T : class
{
	/// <summary>The type of the objects made, named in the log when none can be made.</summary>
	private readonly Type sourceType;

	[Import]
	internal IVsEditorAdaptersFactoryService b = null;

	protected CppProviderBase(Type sourceType)
	{
		this.sourceType = sourceType;
	}

	public T GetOrCreate(ITextView textView)
	{
		Microsoft.VisualStudio.Text.ITextBuffer buffer = textView.TextBuffer;
		if (!buffer.Properties.TryGetProperty(typeof(CodeSource), out CodeSource host) || host == null)
		{
			TraceLog.b("No backend client found. Could not create the " + sourceType.Name + " for " + typeof(T).Name);
			return null;
		}
		return textView.Properties.GetOrCreateSingletonProperty(typeof(T), () => Create(buffer, host));
	}

	private T Create(Microsoft.VisualStudio.Text.ITextBuffer buffer, CodeSource host)
	{
		if (typeof(T) == typeof(IAsyncCompletionSource))
			return (T)CreateSource(buffer, host);
		if (typeof(T) == typeof(IAsyncCompletionItemManager))
			return (T)CreateItemManager(buffer, host);
		return (T)CreateCommitManager(buffer, host);
	}

	// Each provider overrides the one method of its role; Create calls no other.
	protected virtual IAsyncCompletionSource CreateSource(Microsoft.VisualStudio.Text.ITextBuffer buffer, CodeSource host)
	{
		throw new NotSupportedException(GetType().Name + " makes no completion source");
	}

	protected virtual IAsyncCompletionItemManager CreateItemManager(Microsoft.VisualStudio.Text.ITextBuffer buffer, CodeSource host)
	{
		throw new NotSupportedException(GetType().Name + " makes no completion item manager");
	}

	protected virtual IAsyncCompletionCommitManager CreateCommitManager(Microsoft.VisualStudio.Text.ITextBuffer buffer, CodeSource host)
	{
		throw new NotSupportedException(GetType().Name + " makes no completion commit manager");
	}
}
