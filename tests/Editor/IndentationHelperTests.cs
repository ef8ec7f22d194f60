using Xunit;

namespace Core.Tests.Editor
{
	public class IndentationHelperTests
	{
		// The formatter re-indents a block: the first line gets a new indent and each following line
		// keeps its offset from the line above (ConvertIndent(old indent above, own old indent, new
		// indent above)).
		[Fact]
		public void FollowingLinesKeepTheirOffsetWhenABlockIsReindented()
		{
			string[] oldIndents = { "\t", "\t  ", "\t  ", "\t" };
			string above = oldIndents[0], newAbove = "  ";
			var result = new string[oldIndents.Length];
			result[0] = newAbove;
			for (int i = 1; i < oldIndents.Length; i++)
			{
				result[i] = IndentationHelper.ConvertIndent(above, oldIndents[i], newAbove, 4, false);
				above = oldIndents[i];
				newAbove = result[i];
			}
			Assert.Equal(new[] { "  ", "    ", "    ", "  " }, result);
		}

		[Theory]
		[InlineData("\t", "\t", "  ", false, "  ")]                 // same indent as above: the new indent above
		[InlineData("  ", "  \t", "  ", false, "  \t")]              // indent above unchanged: own indent kept
		[InlineData("\t", "\t  ", "    ", false, "      ")]          // deeper: the extra part is appended
		[InlineData("\t  ", "\t", "        ", false, "      ")]      // shallower: the missing tail is cut off
		[InlineData(" \t", "\t", "   ", false, "  ")]                // the part before it is replaced
		[InlineData("\t", "      ", "  ", false, "    ")]            // else columns: 6 - 4 + 2
		[InlineData("\t", "       ", "  ", true, "\t ")]             // 7 - 4 + 2 = 5 columns as a tab and a space
		[InlineData("        ", "\t", "  ", false, "")]              // 4 - 8 + 2 stops at column zero
		public void ConvertIndentKeepsTheOffsetFromTheLineAbove(string oldAbove, string line, string newAbove, bool tabs, string expected)
		{
			Assert.Equal(expected, IndentationHelper.ConvertIndent(oldAbove, line, newAbove, 4, tabs));
		}

		// RebaseIndent (the smart indenter's copy) cuts the part of the line above's old indent
		// beyond the line's own indent off the line above's new indent.
		[Fact]
		public void RebaseIndentCutsTheMissingTailOfAShallowerLine()
		{
			Assert.Equal("      ", IndentationHelper.RebaseIndent("\t  ", "\t", "        ", 4, false));
		}

		[Fact]
		public void LeadingWhitespaceAndApplyIndent()
		{
			Assert.Equal("\t  ", IndentationHelper.LeadingWhitespace("\t  int x;"));
			Assert.Equal(" \t ", IndentationHelper.LeadingWhitespace(" \t "));
			Assert.Equal("", IndentationHelper.LeadingWhitespace(null));

			string line = "x";
			IndentationHelper.ApplyIndent(ref line, 4, true);
			IndentationHelper.ApplyIndent(ref line, 2, false);
			Assert.Equal("  \tx", line);
		}
	}
}
