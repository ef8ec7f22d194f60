/*
 * Runs CompletionListBase's search over a two-item list whose filter bit per item comes from a
 * kinds array. The base constructor needs a SourceFileSession, so one is created without running
 * its constructor and given only a fake completion log. The test then searches for foo and checks
 * which item is chosen and whether the match counts as unique.
 */
using System;
using System.Runtime.Serialization;
using Xunit;

namespace Core.Tests.Editor
{
	public class CompletionListBaseTests
	{
		// Each item's kind is its filter bit.
		class Items : CompletionListBase
		{
			readonly string[] _Names;
			readonly int[] _Kinds;

			public Items(string[] names, int[] kinds) : base(Session(), 0, 0) { _Names = names; _Kinds = kinds; }

			static SourceFileSession Session()
			{
				// GetUninitializedObject runs no constructor, so every field is default except the
				// log set next, whose fake returns null for any call.
				var session = (SourceFileSession)FormatterServices.GetUninitializedObject(typeof(SourceFileSession));
				typeof(SourceFileSession).GetField("CodeCompletionLog").SetValue(session, FakeObject<EngineLogger.ILogScope>.Create((m, a) => null));
				return session;
			}

			public override int Count => _Names.Length;
			public override string GetInsertText(int i) => _Names[i];
			public override string GetDescription(int i) => _Names[i];
			public override int GetImageIndex(int i) => 0;
			public override bool SupportsFilters => true;
			public override bool IsInherited(int i) => false;
			public override bool IsInaccessible(int i) => false;
			public override int FilterFlagCount => 2;
			/// <summary>
			/// The kind value is the item's bit index, and FilterFlagCount 2 covers kinds 0 and 1.
			/// </summary>
			protected override int GetItemBitIndex(int i) => _Kinds[i];
			public override string GetItemInfo(int i, bool full, out string header, out string body, out EventHandler clickHandler) { header = body = null; clickHandler = null; return _Names[i]; }
			protected override bool IsFilterable => false;
		}

		[Fact]
		public void APrefixMatchOfAKindThatIsSwitchedOffLeavesTheVisibleInfixMatchNotUnique()
		{
			// fooBar, of kind 1, matches foo as a prefix, while myfoo, of kind 0, only contains
			// it.
			var list = new Items(new[] { "fooBar", "myfoo" }, new[] { 1, 0 });
			var result = list.Search(new CompletionListBase.SearchResult.SearchOptions("foo", true, false, false, false, 1));
			// The chosen item is myfoo at index 1, yet the result is not a single match.
			Assert.Equal(1, result.Items[result.MainIndex].Index);
			Assert.False(result.IsSingleMatch);
		}
	}
}
