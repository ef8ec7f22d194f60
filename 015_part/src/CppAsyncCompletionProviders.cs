/*
 * Exposes three MEF components for buffers of the VisualKernel C/C++ content type, one for each
 * async completion role the editor asks for. Each provider hands the CompletionSource type to
 * CppProviderBase and overrides one factory method for its role. Every call to those methods
 * constructs a new CompletionSource from the host, the buffer and the provider's b member, so in
 * the code here the three roles get separate instances.
 */
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;

/// <summary>
/// Three providers share one CompletionSource type for the source, item manager and commit manager
/// roles, each made for a buffer and its CodeSource (the per-buffer source of the language service).
/// </summary>
[Export(typeof(IAsyncCompletionSourceProvider))]
[NameAttribute("VisualKernel IAsyncCompletionSource Provider")]
[ContentTypeAttribute("C/C++ (VisualKernel)")]
internal class CppAsyncCompletionSourceProvider : CppProviderBase<IAsyncCompletionSource>, IAsyncCompletionSourceProvider
{
	/// <summary>
	/// The type passed here matches the one built in CreateSource below, and the other two
	/// providers pass the same type.
	/// </summary>
	public CppAsyncCompletionSourceProvider() : base(typeof(CompletionSource))
	{
	}

	protected override IAsyncCompletionSource CreateSource(Microsoft.VisualStudio.Text.ITextBuffer buffer, CodeSource host)
	{
		return new CompletionSource(host, buffer, this.b);
	}
}

[Export(typeof(IAsyncCompletionItemManagerProvider))]
[NameAttribute("VisualKernel IAsyncCompletionItemManager Provider")]
[ContentTypeAttribute("C/C++ (VisualKernel)")]
internal class CppAsyncCompletionItemManagerProvider : CppProviderBase<IAsyncCompletionItemManager>, IAsyncCompletionItemManagerProvider
{
	public CppAsyncCompletionItemManagerProvider() : base(typeof(CompletionSource))
	{
	}

	protected override IAsyncCompletionItemManager CreateItemManager(Microsoft.VisualStudio.Text.ITextBuffer buffer, CodeSource host)
	{
		return new CompletionSource(host, buffer, this.b);
	}
}

[Export(typeof(IAsyncCompletionCommitManagerProvider))]
[NameAttribute("VisualKernel IAsyncCompletionCommitManager Provider")]
[ContentTypeAttribute("C/C++ (VisualKernel)")]
internal class CppAsyncCompletionCommitManagerProvider : CppProviderBase<IAsyncCompletionCommitManager>, IAsyncCompletionCommitManagerProvider
{
	public CppAsyncCompletionCommitManagerProvider() : base(typeof(CompletionSource))
	{
	}

	protected override IAsyncCompletionCommitManager CreateCommitManager(Microsoft.VisualStudio.Text.ITextBuffer buffer, CodeSource host)
	{
		return new CompletionSource(host, buffer, this.b);
	}
}
