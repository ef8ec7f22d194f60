/*
 * Shows a block of text in a resizable, scrollable multiline box with a Close button. The
 * constructor builds the controls first and only then fills the box, so the text lands in an
 * existing control.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

/// <summary>
/// Form with textbox and close button.
/// </summary>
public class CommandHelpForm : FormBase
{
	#region ctor
	public CommandHelpForm(string text)
	{
		InitializeComponent();
		_textBox.Text = text;
		// Puts the caret at the start with nothing selected, so the top of the text is in view
		// when the form opens.
		_textBox.SelectionStart = 0;
		_textBox.SelectionLength = 0;
	}
	#endregion

	void _buttonClose_Click(object sender, EventArgs e)
	{
		// Closing is the button's only effect; the text is never read back.
		Close();
	}

	#region Dispose
	/// <summary>
	/// Clean up any resources being used.
	/// </summary>
	protected override void Dispose( bool disposing )
	{
		// Child components are released only on an explicit dispose, not from the finalizer path.
		if( disposing )
		{
			if (components != null) 
			{
				components.Dispose();
			}
		}
		base.Dispose( disposing );
	}
	#endregion

	#region Designer properties
	IContainer components;
	TextBox _textBox;
	Button _buttonClose;
	#endregion

	#region Windows Form Designer generated code
	/// <summary>
	/// Required method for Designer support - do not modify 
	/// the contents of this method with the code editor.
	/// </summary>
	void InitializeComponent()
	{
		this._textBox = new System.Windows.Forms.TextBox();
		this._buttonClose = new System.Windows.Forms.Button();
		this.SuspendLayout();
		// 
		// textBox1
		// 
		this._textBox.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom) 
								| AnchorStyles.Left) 
								| AnchorStyles.Right)));
		this._textBox.Location = new System.Drawing.Point(12, 12);
		this._textBox.Multiline = true;
		this._textBox.Name = "textBox1";
		this._textBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
		this._textBox.Size = new System.Drawing.Size(695, 411);
		this._textBox.TabIndex = 0;
		// 
		// button1
		// 
		this._buttonClose.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
		this._buttonClose.Location = new System.Drawing.Point(632, 429);
		this._buttonClose.Name = "button1";
		this._buttonClose.Size = new System.Drawing.Size(75, 23);
		this._buttonClose.TabIndex = 1;
		this._buttonClose.Text = "Close";
		this._buttonClose.UseVisualStyleBackColor = true;
		this._buttonClose.Click += new System.EventHandler(this._buttonClose_Click);
		// 
		// HelpForm
		// 
		this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
		this.ClientSize = new System.Drawing.Size(719, 464);
		this.Controls.Add(this._buttonClose);
		this.Controls.Add(this._textBox);
		this.MinimizeBox = false;
		this.Name = "HelpForm";
		this.ShowIcon = false;
		this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
		this.Text = "Command help";
		this.ResumeLayout(false);
		this.PerformLayout();

	}
	#endregion
}
