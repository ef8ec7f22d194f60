/*
 * HighlightStyle holds the pen and brushes of a highlight, and SelectionStyleEditor edits one
 * through three color swatches and a disable checkbox. Setting Style copies the colors into the
 * swatches, with Transparent standing for a null member. Reading Style builds a new pen and
 * brushes from the swatches, or returns all-null members when disabled. Clicking a swatch opens a
 * color dialog seeded with its current color.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

/// <summary>
/// Class used to specify colors in the component SelectionStyleEditor
/// </summary>
public class HighlightStyle
{
	/// <summary>Pen used to outline the selection</summary>
	public Pen   Outline;
	/// <summary>Brush used to fill the selection</summary>
	public Brush Fill = new SolidBrush(SystemColors.Highlight);
	/// <summary>Brush used to draw the text after filling the selection</summary>
	public Brush Text = new SolidBrush(SystemColors.HighlightText);

	/// <summary>
	/// Creates an instance with the specified colors
	/// </summary>
	/// <param name="fill">Brush used to fill the selection</param>
	/// <param name="outline">Pen used to outline the selection</param>
	/// <param name="text">Brush used to draw the text after filling the selection</param>
	public HighlightStyle(Brush fill, Pen outline, Brush text)
	{
		// Arguments are stored as given, so passing null replaces the default brushes with null.
		this.Fill    = fill;
		this.Outline = outline;
		this.Text    = text;
	}
	
	/// <summary>
	/// Creates an instance with default colors
	/// </summary>
	public HighlightStyle()
	{
	}
}

public class SelectionStyleEditor : UserControl
{
	private HighlightStyle style;
	private System.ComponentModel.IContainer components;

	public HighlightStyle Style
	{
		get
		{
			if (this._disable.Checked)
			{
				// When disabled, the getter returns a style with every member null, not a null
				// style.
				return new HighlightStyle(null, null, null);
			}
			Brush fill    = null;
			Brush text    = null;
			Pen outline   = null;
			// A Transparent swatch becomes a null member, so that part is left out of the style.
			if (this.panel1.BackColor != Color.Transparent)
			{
				outline   = new Pen(this.panel1.BackColor);
			}
			if (this.panel2.BackColor != Color.Transparent)
			{
				fill      = new SolidBrush(this.panel2.BackColor);
			}
			if (this.panel3.BackColor != Color.Transparent)
			{
				text      = new SolidBrush(this.panel3.BackColor);
			}
			return new HighlightStyle(fill, outline, text);
		}

		set
		{
			// The field is stored, but the getter builds its result from the swatches only.
			this.style = value;
			this._disable.Checked = (value == null);
			if (value != null)
			{
				if (this.style.Outline != null)
				{
					this.panel1.BackColor = this.style.Outline.Color;
				}
				else
				{
					this.panel1.BackColor = Color.Transparent;
				}

				if (this.style.Fill != null)
				{
					// Fill and Text colors are read through SolidBrush.
					this.panel2.BackColor    = (this.style.Fill as SolidBrush).Color;
				}
				else
				{
					this.panel2.BackColor    = Color.Transparent;
				}
				
				if (this.style.Text != null)
				{
					this.panel3.BackColor    = (this.style.Text as SolidBrush).Color;
				}
				else
				{
					this.panel3.BackColor    = Color.Transparent;
				}

				// A style with no members shows as disabled, which round-trips with what the
				// getter returns while disabled.
				if (this.style.Outline == null && this.style.Fill == null && this.style.Text == null)
				{
					this._disable.Checked = true;
				}
			}
			this.Invalidate();
		}
	}

	private Panel panel1;
	private Label label1;
	private Panel panel2;
	private Label label2;
	private Panel panel3;
	private Label label3;
	private ColorDialog colorDialog1;

	public SelectionStyleEditor()
	{
		this.InitializeComponent();
	}

	/// <summary>
	/// Shared by all three swatches; sender decides which one is recolored, and cancelling the
	/// dialog keeps the old color.
	/// </summary>
	private void panel_Click(object sender, EventArgs e)
	{
		this.colorDialog1.Color = (sender as Control).BackColor;
		if (this.colorDialog1.ShowDialog() == DialogResult.OK)
		{
			(sender as Control).BackColor = this.colorDialog1.Color;
		}
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing && (components != null))
		{
			components.Dispose();
		}
		base.Dispose(disposing);
	}

	CheckBox _disable;

	/// <summary>
	/// Runs on CheckedChanged, including changes made by the Style setter, and greys out every
	/// label and swatch while checked.
	/// </summary>
	void OnDisable(object sender, EventArgs e)
	{
		this.label1.Enabled =
		this.label2.Enabled =
		this.label3.Enabled =
		this.panel1.Enabled =
		this.panel2.Enabled =
		this.panel3.Enabled = !this._disable.Checked;
	}
	
	/// <summary>
	/// Lays out the three label and swatch pairs left to right with the checkbox after them, and
	/// wires the click and check handlers.
	/// </summary>
	void InitializeComponent()
	{
		this.panel1 = new System.Windows.Forms.Panel();
		this.label1 = new System.Windows.Forms.Label();
		this.panel2 = new System.Windows.Forms.Panel();
		this.label2 = new System.Windows.Forms.Label();
		this.panel3 = new System.Windows.Forms.Panel();
		this.label3 = new System.Windows.Forms.Label();
		this.colorDialog1 = new System.Windows.Forms.ColorDialog();
		this._disable = new System.Windows.Forms.CheckBox();
		this.SuspendLayout();
		// 
		// panel1
		// 
		this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
		this.panel1.Location = new System.Drawing.Point(52, 5);
		this.panel1.Name = "panel1";
		this.panel1.Size = new System.Drawing.Size(35, 23);
		this.panel1.TabIndex = 0;
		this.panel1.Click += new System.EventHandler(this.panel_Click);
		// 
		// label1
		// 
		this.label1.AutoSize = true;
		this.label1.Location = new System.Drawing.Point(3, 10);
		this.label1.Name = "label1";
		this.label1.Size = new System.Drawing.Size(43, 13);
		this.label1.TabIndex = 1;
		this.label1.Text = "Outline:";
		// 
		// panel2
		// 
		this.panel2.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
		this.panel2.Location = new System.Drawing.Point(131, 5);
		this.panel2.Name = "panel2";
		this.panel2.Size = new System.Drawing.Size(35, 23);
		this.panel2.TabIndex = 0;
		this.panel2.Click += new System.EventHandler(this.panel_Click);
		// 
		// label2
		// 
		this.label2.AutoSize = true;
		this.label2.Location = new System.Drawing.Point(96, 10);
		this.label2.Name = "label2";
		this.label2.Size = new System.Drawing.Size(22, 13);
		this.label2.TabIndex = 1;
		this.label2.Text = "Fill:";
		// 
		// panel3
		// 
		this.panel3.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
		this.panel3.Location = new System.Drawing.Point(222, 5);
		this.panel3.Name = "panel3";
		this.panel3.Size = new System.Drawing.Size(35, 23);
		this.panel3.TabIndex = 0;
		this.panel3.Click += new System.EventHandler(this.panel_Click);
		// 
		// label3
		// 
		this.label3.AutoSize = true;
		this.label3.Location = new System.Drawing.Point(186, 10);
		this.label3.Name = "label3";
		this.label3.Size = new System.Drawing.Size(31, 13);
		this.label3.TabIndex = 1;
		this.label3.Text = "Text:";
		// 
		// _disable
		// 
		this._disable.AutoSize = true;
		this._disable.Location = new System.Drawing.Point(263, 9);
		this._disable.Name = "checkBox1";
		this._disable.Size = new System.Drawing.Size(59, 17);
		this._disable.TabIndex = 2;
		this._disable.Text = "disable";
		this._disable.UseVisualStyleBackColor = true;
		this._disable.CheckedChanged += new System.EventHandler(this.OnDisable);
		// 
		// SelectionStyleEditor
		// 
		this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
		this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
		this.Controls.Add(this._disable);
		this.Controls.Add(this.label3);
		this.Controls.Add(this.label2);
		this.Controls.Add(this.label1);
		this.Controls.Add(this.panel3);
		this.Controls.Add(this.panel2);
		this.Controls.Add(this.panel1);
		this.Name = "SelectionStyleEditor";
		this.Size = new System.Drawing.Size(338, 35);
		this.ResumeLayout(false);
		this.PerformLayout();

	}
}
