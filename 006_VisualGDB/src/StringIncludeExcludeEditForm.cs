/*
 * Callers set Value and IsInclude before showing the dialog and read them after OK; both buttons
 * close it through their DialogResult. OK starts disabled, and any text change, including setting
 * Value, enables it exactly when the text is non-empty.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// Edits one entry of an include/exclude list: its text and whether it is included or excluded.
/// </summary>
public class StringIncludeExcludeEditForm : BaseForm2
{
	private TextBox txtValue;
	private RadioButton rbInclude;
	private RadioButton rbExclude;
	private Button bOK;
	private Button bCancel;

	public string Value
	{
		get { return txtValue.Text; }
		// Null is stored as an empty string, so the getter never returns null.
		set { txtValue.Text = value ?? ""; }
	}

	public bool IsInclude
	{
		get { return rbInclude.Checked; }
		set
		{
			rbInclude.Checked = value;
			// Both buttons are set explicitly, so the pair never shows both checked or neither
			// checked.
			rbExclude.Checked = !value;
		}
	}

	public StringIncludeExcludeEditForm()
	{
		InitializeComponent();
		IsInclude = true;
		bOK.Enabled = false;
	}

	void OnValueChanged(object sender, EventArgs e)
	{
		// An empty entry cannot be saved.
		bOK.Enabled = txtValue.Text != "";
	}

	private void InitializeComponent()
	{
		txtValue = new TextBox();
		rbInclude = new RadioButton();
		rbExclude = new RadioButton();
		bOK = new Button();
		bCancel = new Button();
		SuspendLayout();

		txtValue.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
		txtValue.Location = new Point(12, 12);
		txtValue.Name = "txtValue";
		txtValue.Size = new Size(346, 20);
		txtValue.TabIndex = 0;
		txtValue.TextChanged += OnValueChanged;

		rbInclude.AutoSize = true;
		rbInclude.Location = new Point(12, 40);
		rbInclude.Name = "rbInclude";
		rbInclude.TabIndex = 1;
		rbInclude.Text = "Include";

		rbExclude.AutoSize = true;
		rbExclude.Location = new Point(100, 40);
		rbExclude.Name = "rbExclude";
		rbExclude.TabIndex = 2;
		rbExclude.Text = "Exclude";

		bOK.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
		bOK.DialogResult = DialogResult.OK;
		bOK.Location = new Point(202, 68);
		bOK.Name = "bOK";
		bOK.Size = new Size(75, 23);
		bOK.TabIndex = 3;
		bOK.Text = "OK";
		bOK.UseVisualStyleBackColor = true;

		bCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
		bCancel.DialogResult = DialogResult.Cancel;
		bCancel.Location = new Point(283, 68);
		bCancel.Name = "bCancel";
		bCancel.Size = new Size(75, 23);
		bCancel.TabIndex = 4;
		bCancel.Text = "Cancel";
		bCancel.UseVisualStyleBackColor = true;

		AcceptButton = bOK;
		CancelButton = bCancel;
		ClientSize = new Size(370, 103);
		Controls.Add(txtValue);
		Controls.Add(rbInclude);
		Controls.Add(rbExclude);
		Controls.Add(bOK);
		Controls.Add(bCancel);
		FormBorderStyle = FormBorderStyle.FixedDialog;
		Name = "StringIncludeExcludeEditForm";
		Text = "Edit Item";
		ResumeLayout(false);
		PerformLayout();
	}
}
