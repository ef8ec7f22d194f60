/*
 * Checks that WizardPageList disables the link of every page that follows a listed page whose
 * CheckInputsAndReturnErrorIfAny returns an error. Once that page's IsListed turns false, the
 * later links are enabled again and move up.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Core.Tests.Wizards
{
    public class WizardPageListTests
    {
        class Page : PageBase
        {
            public string Error;
            public override string CheckInputsAndReturnErrorIfAny() { return Error; }
        }

        [Fact]
        public void PagesPastAnInvalidShownPageAreDisabledUntilItIsHidden()
        {
            var pages = new[] { new Page { Text = "A" }, new Page { Text = "B", Error = "missing path" }, new Page { Text = "C" } };
            using (var list = new WizardPageList())
            {
                list.Init(pages);
                list.SelectionIndex = 0;
                var labels = list.Controls.OfType<LinkLabel>().Where(l => l.Text != "Page 1").ToArray();
                // B's own link stays enabled despite its error, and only C, which comes after it,
                // is disabled.
                Assert.Equal(new[] { true, true, false }, labels.Select(l => l.Enabled));

                pages[1].IsListed = false;
                Assert.True(labels[2].Enabled);
                // With B hidden, C's label moves up to sit one pixel below A's.
                Assert.Equal(labels[0].Bottom + 1, labels[2].Top);
            }
        }
    }
}
