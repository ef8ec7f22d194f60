/*
 * Checks that setting ErrorMessage shows the error label and grows the form and its minimum height
 * by the label height plus 3, only once however many messages follow. Clearing the message hides
 * the label and restores both heights. The tooltip is read through reflection from a non-public
 * instance field.
 */
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Core.Tests.Forms
{
    public class ErrorLabelFormBaseTests
    {
        [Fact]
        public void ErrorLineGrowsTheFormOnceAndShrinksItBack()
        {
            using (var form = new ErrorLabelFormBase())
            {
                form.Show();
                var label = (Label)form.Controls.Find("lblError", true)[0];
                var toolTip = (ToolTip)typeof(ErrorLabelFormBase).GetField("toolTip", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                int height = form.Height;
                // For example, a 13-pixel label makes the form 16 pixels taller.
                int grow = label.Height + 3;

                form.ErrorMessage = "Bad value";
                form.ErrorMessage = "Still bad";
                Assert.True(label.Visible);
                Assert.Equal("Still bad", form.ErrorMessage);
                Assert.Equal(height + grow, form.MinimumSize.Height);
                Assert.Equal(height + grow, form.Height);
                // A message that fits in the label leaves the tooltip empty.
                Assert.Equal("", toolTip.GetToolTip(label));

                // A message wider than the label also goes to its tooltip.
                string longMessage = new string('W', 300);
                form.ErrorMessage = longMessage;
                Assert.Equal(longMessage, toolTip.GetToolTip(label));

                // Both null and the empty string clear the error, and afterwards the getter
                // returns an empty string, not null.
                form.ErrorMessage = null;
                form.ErrorMessage = "";
                Assert.False(label.Visible);
                Assert.Equal("", form.ErrorMessage);
                Assert.Equal(height, form.Height);
                Assert.Equal(height, form.MinimumSize.Height);
                Assert.Equal("", toolTip.GetToolTip(label));
            }
        }
    }
}
