/*
 * Checks that IndentedLineParser.Parse builds a tree from indentation: it drops text after the
 * comment character, skips blank lines and keeps each node's 0-based line index.
 */
using Xunit;

namespace Core.Tests.Utilities
{
    public class IndentedLineParserTests
    {
        [Fact]
        public void DeeperLinesBecomeChildrenAndBlankLinesAreSkipped()
        {
            var tree = IndentedLineParser.Parse(new[] { "root # note", "  child1", "", "    grandchild", "  child2", "next" }, '#');

            Assert.Equal(2, tree.Length);
            Assert.Equal("root", tree[0].Text);
            Assert.Equal(new[] { "child1", "child2" }, System.Array.ConvertAll(tree[0].Children, c => c.Text));
            Assert.Equal("grandchild", tree[0].Children[0].Children[0].Text);
            // grandchild has index 3 because the skipped blank line still counts.
            Assert.Equal(3, tree[0].Children[0].Children[0].LineIndex);
            // A node without children has a null Children array, not an empty one.
            Assert.Null(tree[1].Children);
        }
    }
}
