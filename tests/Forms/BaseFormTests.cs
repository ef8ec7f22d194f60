/*
 * Checks the OK and Cancel handling that BaseForm gives its subclasses. CanClose decides whether
 * the accept button is enabled. An OnAccept override can keep the form open by putting
 * DialogResult back to None after the base call.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Core.Tests.Forms
{
    public class BaseFormTests
    {
        // Like the dialogs that derive from BaseForm: OnAccept checks the input and keeps the
        // dialog open by resetting DialogResult after the base call.
        class NameForm : BaseForm
        {
            public string Input = "";
            /// <summary>
            /// Write-only wrapper so the test can switch CanClose from outside the form.
            /// </summary>
            public bool AllowOk { set { CanClose = value; } }
            protected override void OnAccept(object sender, EventArgs e)
            {
                base.OnAccept(sender, e);
                if (Input == "")
                    DialogResult = DialogResult.None;
            }
        }

        [Fact]
        public void OkClosesOnlyWhenAllowedAndAccepted()
        {
            using (var form = new NameForm())
            {
                form.Show();
                // The test assumes BaseForm sets AcceptButton to a Button, so the cast would throw
                // otherwise.
                var ok = (Button)form.AcceptButton;

                form.AllowOk = false;
                Assert.False(ok.Enabled);
                form.AllowOk = true;

                // Input is still empty here, so the override cancels the OK result.
                ok.PerformClick();
                Assert.Equal(DialogResult.None, form.DialogResult);

                form.Input = "x";
                ok.PerformClick();
                Assert.Equal(DialogResult.OK, form.DialogResult);
                // The cancel button carries DialogResult.Cancel itself, so clicking it closes the
                // form with that result.
                Assert.Equal(DialogResult.Cancel, ((Button)form.CancelButton).DialogResult);
            }
        }
    }
}
