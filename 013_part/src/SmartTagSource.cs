/*
 * Supplies light-bulb suggested actions for buffers of one C/C++ content type. The provider
 * filters by content type and hands off to the factory, which gets the shared backend for the view
 * and buffer, builds a source around it, and passes the backend to a client stored in the buffer
 * properties if one is there. The source answers each query by asking the backend for tags in the
 * span, and raises SuggestedActionsChanged whenever the backend requests a refresh.
 */
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using GalleRio;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

[Export(typeof(ISuggestedActionsSourceProvider))]
[ContentType("text")]
[Name("VisualKernel suggested action provider")]
public class SuggestedActionsProvider : ISuggestedActionsSourceProvider
{
	public ISuggestedActionsSource CreateSuggestedActionsSource(ITextView textView, Microsoft.VisualStudio.Text.ITextBuffer textBuffer)
	{
		try
		{
			string ct = textBuffer.ContentType.TypeName;
			Diagnostics2.MethodLog.Debug("DravidorSuggestedActionsProvider: creating tagger for " + ct + "...");

			// Other content types get no source, so the light bulb never consults this provider
			// for them.
			if (ct != "C/C++ (VisualKernel)")
			{
				Diagnostics2.EditorExtensionLog.Debug("DravidorSuggestedActionsProvider: Not a CppEngine source. Skipping SuggestedActionsSource creation");
				return null;
			}

			Diagnostics2.EditorExtensionLog.Debug("DravidorSuggestedActionsProvider: Creating a SuggestedActionsSource for " + SuggestedActionsFactory.GetDocumentPath(textBuffer) + "...");
			var outcome = SuggestedActionsFactory.CreateSuggestedActionsSource(textView, textBuffer) as ISuggestedActionsSource;
			return outcome;
		}
		catch (Exception e)
		{
			Diagnostics2.EditorExtensionLog.Error(e, "DravidorSuggestedActionsProvider: Failed to create a SuggestedActionsSource");
			return null;
		}
	}
}

internal class SuggestedActionsFactory
{
	/// <summary>
	/// Returns the file path of the document attached to the buffer, or a placeholder text when
	/// none is attached or the lookup throws; here it feeds log messages.
	/// </summary>
	public static string GetDocumentPath(Microsoft.VisualStudio.Text.ITextBuffer textBuffer)
	{
		try
		{
			ITextDocument document;
			if (textBuffer.Properties.TryGetProperty(typeof(ITextDocument), out document))
				return document.FilePath;
		}
		catch
		{
		}
		return "(unknown file)";
	}

	public static object CreateSuggestedActionsSource(ITextView textView, Microsoft.VisualStudio.Text.ITextBuffer textBuffer)
	{
		var ctx = SmartTagBackend.GetOrCreate(textView, textBuffer);


		Diagnostics2.EditorExtensionLog.Debug("Creating a SuggestedActionsProvider for " + GetDocumentPath(textBuffer) + "...");
		var outcome = new SuggestedActionsSource(ctx);

		try
		{
			// The client is optional: without it the source is still returned, and an exception
			// while notifying it is logged without stopping the source from being returned.
			if (textBuffer.Properties.ContainsProperty(typeof(IUniversalSmartTagBackendClient)))
			{
				var p = textBuffer.Properties.GetProperty<IUniversalSmartTagBackendClient>(typeof(IUniversalSmartTagBackendClient));
				Diagnostics2.EditorExtensionLog.Debug("Backend client " + (p == null ? "missing" : "found"));
				p?.OnBackendAvailable(ctx);
			}
			else
				Diagnostics2.EditorExtensionLog.Debug("No backend client found. Could not create the SuggestedActionsProvider");
		}
		catch (Exception e)
		{
			Diagnostics2.EditorExtensionLog.Error(e, "Failed to create a SuggestedActionsProvider");
		}
		return outcome;
	}
}

class SuggestedActionsSource : ISuggestedActionsSource
{
	public event EventHandler<EventArgs> SuggestedActionsChanged;


	SmartTagBackend _SemanticDatabase;

	public SuggestedActionsSource(SmartTagBackend db)
	{
		_SemanticDatabase = db;
		// Backend refresh events are re-raised with the same sender and arguments so the editor
		// queries the light bulb again.
		db.RefreshRequested += (a, e) => SuggestedActionsChanged?.Invoke(a, e);
	}

	public void Dispose()
	{

	}

	public IEnumerable<SuggestedActionSet> GetSuggestedActions(ISuggestedActionCategorySet requestedActionCategories, SnapshotSpan range, CancellationToken cancellationToken)
	{
		// Each backend tag in the span becomes one action set, built against the span's snapshot.
		return _SemanticDatabase.GetTagsInSpan(range).Select(r => r.CreateActions(range.Snapshot)).ToArray();
	}

	public async Task<bool> HasSuggestedActionsAsync(ISuggestedActionCategorySet requestedActionCategories, SnapshotSpan range, CancellationToken cancellationToken)
	{
		// Runs synchronously despite being async; a single tag in the span is enough to show the
		// light bulb.
		return _SemanticDatabase.GetTagsInSpan(range).Count > 0;
	}

	public bool TryGetTelemetryId(out Guid telemetryId)
	{
		telemetryId = Guid.Empty;
		return false;
	}
}
