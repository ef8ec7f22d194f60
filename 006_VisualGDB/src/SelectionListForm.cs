/*
 * Shows a list of arbitrary objects under a caller-supplied title and reports which one the user
 * picked. Each item is wrapped so the list box shows its ToString text, while SelectedValue
 * returns the original object, or null when nothing is selected.
 */
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

public class SelectionListForm : BaseForm {

    private System.ComponentModel.IContainer components;

    private System.Windows.Forms.ListBox listBox;

    public SelectionListForm(string title, System.Collections.IEnumerable items) {
        this.InitializeComponent();
        // Set after InitializeComponent so the caller's title replaces the designer's default
        // caption.
        this.Text = title;
        foreach (object item in items) {
            // Items must be non-null, because the wrapper calls ToString on them for display.
            this.listBox.Items.Add(new SelectionListForm.ListItemWrapper(item));
        }
    }

    public object SelectedValue {
        get {
            ListItemWrapper wrapper = this.listBox.SelectedItem as SelectionListForm.ListItemWrapper;
            if (wrapper != null) {
                return wrapper.Value;
            }
            return null;
        }
    }

    protected override void Dispose(bool disposing) {
        if (disposing && this.components != null) {
            this.components.Dispose();
        }
        base.Dispose(disposing);
    }

    #region Windows Form Designer generated code
    private void InitializeComponent() {
        this.listBox = new System.Windows.Forms.ListBox();
        this.SuspendLayout();
        this.listBox.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left) | AnchorStyles.Right)));
        this.listBox.FormattingEnabled = true;
        this.listBox.Location = new System.Drawing.Point(12, 12);
        this.listBox.Name = "listBox1";
        this.listBox.Size = new System.Drawing.Size(450, 407);
        this.listBox.TabIndex = 101;

        this.ClientSize = new System.Drawing.Size(474, 468);
        this.Controls.Add(this.listBox);
        this.Name = "GenericListForm";
        this.Text = "Go to page...";
        this.Controls.SetChildIndex(this.listBox, 0);
        this.ResumeLayout(false);
    }
    #endregion


    private class ListItemWrapper {
        public readonly object Value;

        public ListItemWrapper(object value) {
            this.Value = value;
        }

        public override string ToString() {
            return this.Value.ToString();
        }
    }
}
