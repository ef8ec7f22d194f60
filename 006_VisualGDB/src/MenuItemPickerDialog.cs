/*
 * Shows a modal dialog naming a menu item and lets the user pick a replacement from a drop-down
 * list; the checkbox's last confirmed state is kept statically and preloaded into each new dialog.
 */
using System.Windows.Forms;

public class MenuItemPickerDialog : FormBase
{
    private System.ComponentModel.IContainer components;
    private Label label1;
    private Label label2;
    private Label label3;
    private ComboBox comboBox1;
    private Button button1;
    private Button button2;
    private CheckBox cbSubmit;

    private MenuItemPickerDialog()
    {
        InitializeComponent();
        ControlLayout.ApplyProductName(new Control[] { label1 });
        cbSubmit.Checked = _LastSubmitChoice;
    }

    /// <summary>
    /// Returns the selected item on OK, which is null if nothing was picked, and null on Cancel;
    /// submitName is written back only on OK, and passing true locks the box checked.
    /// </summary>
    public static object ShowMenuItemPicker(string menuItemName, object[] items, ref bool submitName)
    {
        MenuItemPickerDialog dialog = new MenuItemPickerDialog();
        dialog.label2.Text = menuItemName;
        if (submitName)
        {
            dialog.cbSubmit.Checked = true;
            dialog.cbSubmit.Enabled = false;
        }

        foreach (object item in items)
            dialog.comboBox1.Items.Add(item);

        if (dialog.ShowModal() == DialogResult.OK)
        {
            _LastSubmitChoice = submitName = dialog.cbSubmit.Checked;
            return dialog.comboBox1.SelectedItem;
        }

        return null;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        this.label1 = new System.Windows.Forms.Label();
        this.label2 = new System.Windows.Forms.Label();
        this.label3 = new System.Windows.Forms.Label();
        this.comboBox1 = new System.Windows.Forms.ComboBox();
        this.button1 = new System.Windows.Forms.Button();
        this.button2 = new System.Windows.Forms.Button();
        this.cbSubmit = new System.Windows.Forms.CheckBox();
        this.SuspendLayout();
        // 
        // label1
        // 
        this.label1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
        this.label1.Location = new System.Drawing.Point(12, 9);
        this.label1.Name = "label1";
        this.label1.Size = new System.Drawing.Size(496, 20);
        this.label1.TabIndex = 1;
        this.label1.Text = "{ProductName} was unable to find the following menu item in Visual Studio:";
        // 
        // label2
        // 
        this.label2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
        this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        this.label2.Location = new System.Drawing.Point(12, 29);
        this.label2.Name = "label2";
        this.label2.Size = new System.Drawing.Size(498, 13);
        this.label2.TabIndex = 2;
        this.label2.Text = "Tools";
        this.label2.TextAlign = System.Drawing.ContentAlignment.TopCenter;
        // 
        // label3
        // 
        this.label3.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
        this.label3.Location = new System.Drawing.Point(12, 48);
        this.label3.Name = "label3";
        this.label3.Size = new System.Drawing.Size(397, 20);
        this.label3.TabIndex = 3;
        this.label3.Text = "Please select the matching menu item from list:";
        // 
        // comboBox1
        // 
        this.comboBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
        this.comboBox1.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        this.comboBox1.FormattingEnabled = true;
        this.comboBox1.Location = new System.Drawing.Point(12, 71);
        this.comboBox1.Name = "comboBox1";
        this.comboBox1.Size = new System.Drawing.Size(496, 21);
        this.comboBox1.TabIndex = 4;
        // 
        // button1
        // 
        this.button1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
        this.button1.DialogResult = System.Windows.Forms.DialogResult.OK;
        this.button1.Location = new System.Drawing.Point(352, 104);
        this.button1.Name = "button1";
        this.button1.Size = new System.Drawing.Size(75, 23);
        this.button1.TabIndex = 5;
        this.button1.Text = "OK";
        this.button1.UseVisualStyleBackColor = true;
        // 
        // button2
        // 
        this.button2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
        this.button2.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        this.button2.Location = new System.Drawing.Point(433, 104);
        this.button2.Name = "button2";
        this.button2.Size = new System.Drawing.Size(75, 23);
        this.button2.TabIndex = 6;
        this.button2.Text = "Cancel";
        this.button2.UseVisualStyleBackColor = true;
        // 
        // cbSubmit
        // 
        this.cbSubmit.AutoSize = true;
        this.cbSubmit.Checked = true;
        this.cbSubmit.CheckState = System.Windows.Forms.CheckState.Checked;
        this.cbSubmit.Location = new System.Drawing.Point(15, 108);
        this.cbSubmit.Name = "cbSubmit";
        this.cbSubmit.Size = new System.Drawing.Size(325, 17);
        this.cbSubmit.TabIndex = 7;
        this.cbSubmit.Text = "Submit the name to Dravidor server for inclusion in next version";
        this.cbSubmit.UseVisualStyleBackColor = true;
        // 
        // MenuNotFoundForm
        // 
        this.AcceptButton = this.button1;
        this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
        this.CancelButton = this.button2;
        this.ClientSize = new System.Drawing.Size(520, 139);
        this.Controls.Add(this.cbSubmit);
        this.Controls.Add(this.button2);
        this.Controls.Add(this.button1);
        this.Controls.Add(this.comboBox1);
        this.Controls.Add(this.label2);
        this.Controls.Add(this.label3);
        this.Controls.Add(this.label1);
        this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        this.MinimumSize = new System.Drawing.Size(400, 167);
        this.Name = "MenuNotFoundForm";
        this.ShowIcon = false;
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        this.Text = "Localized Menu Not Found";
        this.ResumeLayout(false);
        this.PerformLayout();
    }

    /// <summary>
    /// Shared by all dialogs; it starts true, so the first dialog opens checked.
    /// </summary>
    private static bool _LastSubmitChoice = true;
}
