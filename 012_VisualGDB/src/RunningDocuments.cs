using System;

/// <summary>
/// The documents open in the IDE as the tool windows follow them: the active one, and bars that a
/// source wants shown on every document window.
/// </summary>
public interface RunningDocuments
{
	string ActiveDocumentPath { get; }

	event EventHandler ActiveDocumentChanged;

	/// <summary>Shows the source's bars on the document windows until the result is disposed.</summary>
	IDisposable RegisterWatch(IEditorBarSource source);
}
