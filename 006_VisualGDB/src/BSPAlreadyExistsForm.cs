/*
 * Asks which action to take when a target folder already exists, showing the folder name and
 * exposing the choice through SelectedAction. CanClose starts false and becomes true when any of
 * the three radio buttons changes. OnAccept asks for confirmation first when the skip option is
 * chosen, naming the stored path.
 */
using System;
using System.Windows.Forms;

public class BspAlreadyExistsForm : BaseForm
{
    private string path;
    private System.ComponentModel.IContainer components;
    private System.Windows.Forms.Label label1;
    private System.Windows.Forms.Label label2;
    private System.Windows.Forms.Label label3;
    private System.Windows.Forms.RadioButton rbDelete;
    private System.Windows.Forms.RadioButton rbSkip;
    private System.Windows.Forms.RadioButton rbMerge;

    public BspAlreadyExistsForm(string folderName, string path)
    {
        InitializeComponent();
        label2.Text = folderName;
        this.path = path;

        CanClose = false;
    }

    #region Events

    protected override void OnAccept(object sender, EventArgs e)
    {
        // Declining the confirmation sets DialogResult to None and returns before the base accept
        // runs, so the form stays open with the selection unchanged.
        if (rbSkip.Checked && !MessageDialogs.AskYesNo(path + " will be deleted. Continue?", new object[0]))
        {
            this.DialogResult = DialogResult.None;
            return;
        }

        base.OnAccept(sender, e);
    }

    #endregion

    #region Properties

    public RelocationAction SelectedAction
    {
        get
        {
            if (rbDelete.Checked)
                return RelocationAction.DeleteAndReplace;
            else if (rbSkip.Checked)
                return RelocationAction.Skip;
            else if (rbMerge.Checked)
                return RelocationAction.Merge;
            // Reached only when none of the three radio buttons is checked.
            return RelocationAction.Unspecified;
        }
    }

    #endregion

    /// <summary>
    /// All three radio buttons use this CheckedChanged handler, so the first selection of any
    /// option is enough to allow closing.
    /// </summary>
    private void ActivateControls(object sender, EventArgs e)
    {
        CanClose = true;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        this.label1 = new System.Windows.Forms.Label();
        this.label2 = new System.Windows.Forms.Label();
        this.label3 = new System.Windows.Forms.Label();
        this.rbDelete = new System.Windows.Forms.RadioButton();
        this.rbSkip = new System.Windows.Forms.RadioButton();
        this.rbMerge = new System.Windows.Forms.RadioButton();
        this.SuspendLayout();
        // 
        // label1
        // 
        this.label1.AutoSize = true;
        this.label1.Location = new System.Drawing.Point(12, 9);
        this.label1.Name = "label1";
        this.label1.Size = new System.Drawing.Size(198, 13);
        this.label1.TabIndex = 101;
        this.label1.Text = "The following target folder already exists:";
        // 
        // label2
        // 
        this.label2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
        | System.Windows.Forms.AnchorStyles.Right)));
        this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        this.label2.Location = new System.Drawing.Point(10, 31);
        this.label2.Name = "label2";
        this.label2.Size = new System.Drawing.Size(541, 13);
        this.label2.TabIndex = 102;
        this.label2.Text = "unknown";
        this.label2.TextAlign = System.Drawing.ContentAlignment.TopCenter;
        // 
        // label3
        // 
        this.label3.AutoSize = true;
        this.label3.Location = new System.Drawing.Point(10, 54);
        this.label3.Name = "label3";
        this.label3.Size = new System.Drawing.Size(120, 13);
        this.label3.TabIndex = 101;
        this.label3.Text = "Please select an action:";
        // 
        // rbDelete
        // 
        this.rbDelete.AutoSize = true;
        this.rbDelete.Location = new System.Drawing.Point(15, 74);
        this.rbDelete.Name = "rbDelete";
        this.rbDelete.Size = new System.Drawing.Size(355, 17);
        this.rbDelete.TabIndex = 103;
        this.rbDelete.TabStop = true;
        this.rbDelete.Text = "Delete the target folder contents and replace it with the relocated BSP";
        this.rbDelete.UseVisualStyleBackColor = true;
        this.rbDelete.CheckedChanged += new System.EventHandler(this.ActivateControls);
        // 
        // rbSkip
        // 
        this.rbSkip.AutoSize = true;
        this.rbSkip.Location = new System.Drawing.Point(15, 97);
        this.rbSkip.Name = "rbSkip";
        this.rbSkip.Size = new System.Drawing.Size(445, 17);
        this.rbSkip.TabIndex = 103;
        this.rbSkip.TabStop = true;
        this.rbSkip.Text = "Delete the BSP instead of relocating it and use the target folder contents as the new BSP";
        this.rbSkip.UseVisualStyleBackColor = true;
        this.rbSkip.CheckedChanged += new System.EventHandler(this.ActivateControls);
        // 
        // rbMerge
        // 
        this.rbMerge.AutoSize = true;
        this.rbMerge.Location = new System.Drawing.Point(15, 120);
        this.rbMerge.Name = "rbMerge";
        this.rbMerge.Size = new System.Drawing.Size(240, 17);
        this.rbMerge.TabIndex = 103;
        this.rbMerge.TabStop = true;
        this.rbMerge.Text = "Merge the BSP with the contents of the folder";
        this.rbMerge.UseVisualStyleBackColor = true;
        this.rbMerge.CheckedChanged += new System.EventHandler(this.ActivateControls);
        // 
        // BspAlreadyExistsForm
        // 
        this.ClientSize = new System.Drawing.Size(563, 189);
        this.Controls.Add(this.rbMerge);
        this.Controls.Add(this.rbSkip);
        this.Controls.Add(this.rbDelete);
        this.Controls.Add(this.label2);
        this.Controls.Add(this.label3);
        this.Controls.Add(this.label1);
        this.MaximumSize = new System.Drawing.Size(2000, 227);
        this.MinimumSize = new System.Drawing.Size(579, 227);
        this.Name = "BSPAlreadyExistsForm";
        this.Text = "BSP Folder already exists";
        this.Controls.SetChildIndex(this.label1, 0);
        this.Controls.SetChildIndex(this.label3, 0);
        this.Controls.SetChildIndex(this.label2, 0);
        this.Controls.SetChildIndex(this.rbDelete, 0);
        this.Controls.SetChildIndex(this.rbSkip, 0);
        this.Controls.SetChildIndex(this.rbMerge, 0);
        this.ResumeLayout(false);
        this.PerformLayout();
    }

    public enum RelocationAction
    {
        DeleteAndReplace = 0,
        Skip = 1,
        Merge = 2,
        Unspecified = 3
    }
}
