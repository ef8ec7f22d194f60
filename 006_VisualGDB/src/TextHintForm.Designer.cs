partial class TextHintForm
{
	/// <summary>
	/// Disposes resources used by the control.
	/// </summary>
	/// <param name="disposing"><c>true</c> if managed resources should be disposed; otherwise, <c>false</c>.</param>
	protected override void Dispose(bool disposing)
	{
		if (disposing)
			if (components != null)
				components.Dispose();
		
		base.Dispose(disposing);
	}
	
	private void InitializeComponent()
	{
		this.textHintTextBox = new HintLabel();
		this.panel1 = new System.Windows.Forms.Panel();
		this.label2 = new System.Windows.Forms.Label();
		this.panel1.SuspendLayout();
		this.SuspendLayout();
		// 
		// textHintTextBox
		// 
		this.textHintTextBox.Anchor = System.Windows.Forms.AnchorStyles.None;
		this.textHintTextBox.Colors = null;
		this.textHintTextBox.BackColor = System.Drawing.Color.FromArgb(255, 255, 225);
		this.textHintTextBox.Location = new System.Drawing.Point(3, 0);
		this.textHintTextBox.Name = "label1";
		this.textHintTextBox.RenderOffset = 0;
		this.textHintTextBox.Size = new System.Drawing.Size(284, 36);
		this.textHintTextBox.TabIndex = 0;
		// 
		// panel1
		// 
		this.panel1.BackColor = System.Drawing.Color.FromArgb(255, 255, 225);
		this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
		this.panel1.Controls.Add(this.label2);
		this.panel1.Controls.Add(this.textHintTextBox);
		this.panel1.Dock = System.Windows.Forms.DockStyle.Fill;
		this.panel1.Location = new System.Drawing.Point(0, 0);
		this.panel1.Name = "panel1";
		this.panel1.Size = new System.Drawing.Size(292, 62);
		this.panel1.TabIndex = 1;
		// 
		// label2
		// 
		this.label2.Anchor = System.Windows.Forms.AnchorStyles.None;
		this.label2.BackColor = System.Drawing.Color.FromArgb(255, 255, 225);
		this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
		this.label2.Location = new System.Drawing.Point(3, 36);
		this.label2.Name = "label2";
		this.label2.Size = new System.Drawing.Size(284, 24);
		this.label2.TabIndex = 0;
		this.label2.Text = "Press TAB for help on current command";
		this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
		// 
		// TextHintForm
		// 
		this.Controls.Add(this.panel1);
		this.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
		this.Name = "TextHintForm";
		this.Size = new System.Drawing.Size(292, 62);
		this.TabStop = false;
		this.Text = "TextHintForm";
		this.Visible = false;
		this.panel1.ResumeLayout(false);
		this.ResumeLayout(false);
	}
	
	private System.ComponentModel.IContainer components;
	private HintLabel textHintTextBox;
	private System.Windows.Forms.Panel panel1;
	private System.Windows.Forms.Label label2;
}
