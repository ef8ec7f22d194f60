// Stand-in for the IDE editor's old smart tag API (SmartTag, SmartTagActionSet, ISmartTagAction),
// which the editor packages served here no longer contain. Only the members the add-in's smart tag
// tagger calls are here; older IDEs supply the real types at run time.
using System.Collections.ObjectModel;
using System.Windows.Media;
using Microsoft.VisualStudio.Text.Tagging;

namespace Microsoft.VisualStudio.Language.Intellisense
{
	/// <summary>
	/// Kind of a smart tag: an ephemeral tag goes away when the caret leaves the span, a factoid one
	/// stays attached to it.
	/// </summary>
	public enum SmartTagType
	{
		Factoid,
		Ephemeral,
	}

	/// <summary>An action shown in a smart tag's menu.</summary>
	public interface ISmartTagAction
	{
		ReadOnlyCollection<SmartTagActionSet> ActionSets { get; }
		string DisplayText { get; }
		ImageSource Icon { get; }
		bool IsEnabled { get; }
		void Invoke();
	}

	/// <summary>A group of smart tag actions.</summary>
	public class SmartTagActionSet
	{
		public ReadOnlyCollection<ISmartTagAction> Actions { get; }

		public SmartTagActionSet(ReadOnlyCollection<ISmartTagAction> actions)
		{
			Actions = actions;
		}
	}

	/// <summary>A tag that shows a smart tag with its action sets over a span.</summary>
	public class SmartTag : ITag
	{
		public SmartTagType SmartTagType { get; }
		public ReadOnlyCollection<SmartTagActionSet> ActionSets { get; }

		public SmartTag(SmartTagType smartTagType, ReadOnlyCollection<SmartTagActionSet> actionSets)
		{
			SmartTagType = smartTagType;
			ActionSets = actionSets;
		}
	}
}
