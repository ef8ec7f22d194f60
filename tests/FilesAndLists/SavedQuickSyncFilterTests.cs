/*
 * Checks SavedQuickSyncFilter: a leading minus marks an exclusion, the rest is a regular
 * expression that becomes a PathMask, and ToString prints the rule back in its saved form.
 */
using ManagedLibSSH2.QuickSync;
using Xunit;

namespace Core.Tests.FilesAndLists
{
    public class SavedQuickSyncFilterTests
    {
        [Fact]
        public void SavedRulesBecomePathMasksAndPrintBack()
        {
            var exclude = new SavedQuickSyncFilter(@"-\.o$");
            Assert.Equal(QuickSyncAction.Exclude, exclude.Action);
            PathMask mask = exclude.ToFilter(true);
            Assert.Equal(QuickSyncAction.Exclude, mask.Action);
            // ToFilter(true) ignores case, so ".O" matches "\.o$", while false does not.
            Assert.True(mask.Matches("build/main.O"));
            Assert.False(exclude.ToFilter(false).Matches("build/main.O"));
            Assert.Equal(@"-\.o$", exclude.ToString());

            // Only one leading minus marks an exclusion.
            var dash = new SavedQuickSyncFilter("--x");
            // Only the first minus is removed, so "--x" keeps "-x" as its expression.
            Assert.Equal("-x", dash.RegularExpression);
            Assert.Equal(QuickSyncAction.Include, new SavedQuickSyncFilter("src/").Action);
            // An include rule prints back without any prefix.
            Assert.Equal("src/", new SavedQuickSyncFilter("src/").ToString());

            // A pattern that is no regular expression gives no mask.
            Assert.Null(new SavedQuickSyncFilter("a(").ToFilter(false).Pattern);
            Assert.Null(new SavedQuickSyncFilter(null).ToFilter(false).Pattern);
        }
    }
}
