/*
 * Adapts backend smart tags and their actions to the editor's suggested-action interfaces. A
 * SmartTagActionSet wraps each action of one tag as a SmartTagSuggestedAction. Each of those shows
 * the action's text, forwards Invoke to the action, and offers its nested actions, if any, as a
 * single sub-set titled with the parent's text.
 */
using Microsoft.VisualStudio.Imaging.Interop;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using MeldeTia.Tools;
using GalleRio;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

class SmartTagActionSet : SuggestedActionSet
{
	public IUniversalSmartTag SmartTag;

	static IEnumerable<ISuggestedAction> CreateSuggestedAction(IEnumerable<IUniversalSmartTagAction> actions)
	{
		foreach (var a in actions)
			yield return new SmartTagSuggestedAction(a);
	}

	/// <summary>
	/// The set has no title and priority None; the tag is kept in SmartTag alongside the wrapped
	/// actions.
	/// </summary>
	public SmartTagActionSet(IUniversalSmartTag tag) : base(CreateSuggestedAction(tag.Actions), SuggestedActionSetPriority.None)
	{
		SmartTag = tag;
	}
}
class SmartTagSuggestedAction : ISuggestedAction
{
	IUniversalSmartTagAction _Action;
	public SmartTagSuggestedAction(IUniversalSmartTagAction action)
	{
		_Action = action;
	}

	public string DisplayText
	{
		// _ is replaced with __, which shows as a single _.
		get { return _Action.Text?.Replace("_", "__"); }
	}

	/// <summary>
	/// True makes the editor show a submenu, which GetActionSetsAsync then fills from the nested
	/// actions.
	/// </summary>
	public bool HasActionSets => !(_Action.NestedActions.IsNullOrEmpty());

	public bool HasPreview { get { return true; } }
	public string IconAutomationText { get { return null; } }
	public ImageMoniker IconMoniker { get { return default(ImageMoniker); } }
	public string InputGestureText { get { return null; } }

	public void Dispose()
	{
	}

	public Task<IEnumerable<SuggestedActionSet>> GetActionSetsAsync(CancellationToken cancellationToken)
	{
		if (!_Action.NestedActions.IsNullOrEmpty())
			return Task.FromResult<IEnumerable<SuggestedActionSet>>(new SuggestedActionSet[] { new SuggestedActionSet(_Action.NestedActions.Select(a => new SmartTagSuggestedAction(a)), _Action.Text) });
		// Without nested actions an empty list is returned rather than null.
		return Task.FromResult<IEnumerable<SuggestedActionSet>>(new SuggestedActionSet[] { });
	}

	public Task<object> GetPreviewAsync(CancellationToken cancellationToken)
	{
		return Task.FromResult<object>(null);
	}

	public void Invoke(CancellationToken cancellationToken)
	{
		// Runs the backend action directly; the cancellation token is not passed on.
		_Action.Invoke();
	}

	public bool TryGetTelemetryId(out Guid telemetryId)
	{
		telemetryId = Guid.Empty;
		return false;
	}
}
