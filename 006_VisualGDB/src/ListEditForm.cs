/// <summary>
/// Hosts a StringListEditControl that fills the dialog and passes its Items through unchanged,
/// attaching the caller's handlers to the control's ValueChosen and ValueValidating events.
/// </summary>
public class ListEditForm : BaseForm {
    private System.ComponentModel.IContainer components;
    private StringListEditControl fle;

    public string[] Items {
        get {
            return fle.Items;
        }
        set {
            fle.Items = value;
        }
    }

    public ListEditForm(
        ListEditorControl.EditingHandler editingHandler, 
        ListEditorControl.TextTransformHandler validatingHandler) {
        InitializeComponent();
            
        // Either handler may be null; a null one is simply not attached.
        if (editingHandler != null) { fle.ValueChosen += editingHandler; }
        if (validatingHandler != null) { fle.ValueValidating += validatingHandler; }
    }

    protected override void Dispose(bool disposing) {
        if (disposing && components != null) {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent() {
        fle = new StringListEditControl();
        SuspendLayout();

        fle.Dock = System.Windows.Forms.DockStyle.Fill;
        ((ListEditControl)fle).GridLines = false;
        fle.Location = new System.Drawing.Point(0, 0);
        fle.MinimumSize = new System.Drawing.Size(200, 54);
        fle.Name = "lecItems";
        fle.MoveButtonsVisible = true;
        fle.Padding = new System.Windows.Forms.Padding(10);
        fle.Size = new System.Drawing.Size(484, 225);
        fle.TabIndex = 0;

        ClientSize = new System.Drawing.Size(484, 262);
        Controls.Add(fle);
        MinimumSize = new System.Drawing.Size(242, 152);
        Name = "StringListEditForm";
        Text = "Edit List";
        Controls.SetChildIndex(fle, 0);
        ResumeLayout(false);
    }
}
