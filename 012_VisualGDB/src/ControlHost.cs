/*
 * Tool window that creates one _ControlTy, docks it to fill the window, takes the window title
 * from the control's Text and disposes the control together with the window.
 */
using System.Windows.Forms;

public class ControlHost<_ControlTy> : CodeToolWindow where _ControlTy : UserControl, new()
{
    private _ControlTy control;

    public  _ControlTy Control
    {
        get { return control; }
    }
    public ControlHost()
    {
        control = new _ControlTy();
        control.Parent = this;
        control.Dock = DockStyle.Fill;
        control.Visible = true;
        this.Text = control.Text;
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (disposing)
            control.Dispose();
    }
}
