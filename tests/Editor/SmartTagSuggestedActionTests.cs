/*
 * Checks how smart-tag actions reach the light bulb. SmartTagActionSet wraps each action of a tag
 * as a suggested action that runs the original when invoked, and SmartTagSuggestedAction turns
 * nested actions into one submenu set.
 */
using System;
using System.Linq;
using System.Threading;
using GalleRio;
using Xunit;

namespace Core.Tests.Editor
{
	public class SmartTagSuggestedActionTests
	{
		/// <summary>
		/// Builds a fake action that answers Text, NestedActions and Invoke. Invoke calls run, so
		/// an action made without run must never be invoked.
		/// </summary>
		static IUniversalSmartTagAction Action(string text, Action run = null, params IUniversalSmartTagAction[] nested) => FakeObject<IUniversalSmartTagAction>.Create((m, a) =>
		{
			switch (m)
			{
				case "get_Text": return text;
				case "get_NestedActions": return nested;
				case "Invoke": run(); return null;
				default: throw new NotSupportedException(m);
			}
		});

		[Fact]
		public void TagActionsAppearInTheLightBulbAndRunWhenChosen()
		{
			int runs = 0;
			var tag = FakeObject<IUniversalSmartTag>.Create((m, a) => m == "get_Actions" ? new[] { Action("Create my_func", () => runs++), Action("Generate") } : throw new NotSupportedException(m));
			var set = new SmartTagActionSet(tag);
			var actions = set.Actions.ToArray();
			// Each underscore in the display text is doubled, so "my_func" shows as "my__func".
			Assert.Equal(new[] { "Create my__func", "Generate" }, actions.Select(a => a.DisplayText));
			actions[0].Invoke(CancellationToken.None);
			Assert.Equal(1, runs);
		}

		[Fact]
		public void NestedActionsFormASubmenuTitledWithTheParent()
		{
			// The nested actions form a single set titled with the parent's text.
			var parent = new SmartTagSuggestedAction(Action("Implement", null, Action("Inline"), Action("In source file")));
			Assert.True(parent.HasActionSets);
			var sets = parent.GetActionSetsAsync(CancellationToken.None).Result.ToArray();
			Assert.Equal("Implement", Assert.Single(sets).Title);
			Assert.Equal(new[] { "Inline", "In source file" }, sets[0].Actions.Select(a => a.DisplayText));

			// An action without nested actions reports no sets and returns an empty list.
			var leaf = new SmartTagSuggestedAction(Action("Inline"));
			Assert.False(leaf.HasActionSets);
			Assert.Empty(leaf.GetActionSetsAsync(CancellationToken.None).Result);
		}
	}
}
