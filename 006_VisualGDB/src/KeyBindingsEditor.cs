/*
 * Edits a set of key bindings as one row per binding. Each row has a label with the binding's
 * name, passed through the LabelFormatterChanged handler when one is attached, and a text box that
 * records the next key pressed. The setter rebuilds the rows, and the getter reads them back by
 * each text box's Tag.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

public class KeyBindingsEditor : UserControl
{
	public delegate string KeyLabelFormatter(string key);

	private IContainer components = null;

    public event KeyLabelFormatter LabelFormatterChanged;

    public Dictionary<string, KeyBindings.KeyBinding> Bindings
    {
        get
        {
            Dictionary<string, KeyBindings.KeyBinding> dictionary = new Dictionary<string, KeyBindings.KeyBinding>();

			foreach (Control control in this.Controls)
			{
				if (control is TextBox)
				{
					TextBox textBox = control as TextBox;
					KeyBindings.KeyBinding binding;

					if (KeyBindings.KeyBinding.TryParse(textBox.Text, out binding))
					{
						// Boxes whose text does not parse, such as cleared ones, are left out of
						// the result.
						dictionary[textBox.Tag.ToString()] = binding;
					}
				}
			}

			return dictionary;
		}
		set
		{
			if (value == null)
			{
				return;
			}

			this.Controls.Clear();
			int num = 10;
			int num2 = 0;
			// Reading Handle creates the window handle if needed, so text can be measured before
			// the control is shown.
			Graphics graphics = Graphics.FromHwnd(this.Handle);
			List<Label> list = new List<Label>();
			// The event is called as a formatter; with several handlers, only the last one's
			// return value is used.
			KeyLabelFormatter formatter = this.LabelFormatterChanged;

			foreach (KeyValuePair<string, KeyBindings.KeyBinding> item in value)
			{
				Label label = new Label();

				if (formatter != null)
				{
					label.Text = formatter(item.Key);
				}
				else
				{
					label.Text = item.Key;
				}

				label.AutoSize = true;
				this.Controls.Add(label);
				label.Visible = true;
				label.Left = 10;
				label.Top = num;
				Size size = Size.Round(graphics.MeasureString(label.Text, this.Font));
				// Rows are 10 px apart, and num2 ends as the widest label, which sets where every
				// text box starts.
				num += size.Height + 10;
				num2 = Math.Max(num2, size.Width);
				list.Add(label);
			}

			int num3 = 0;

			foreach (KeyValuePair<string, KeyBindings.KeyBinding> item2 in value)
			{
				TextBox textBox = new TextBox();
				this.Controls.Add(textBox);
				Label label2 = list[num3++];
				textBox.Left = num2 + 10;
				textBox.Height = label2.Height;
				textBox.Top = label2.Top;
				textBox.Width = this.Width - 10 - textBox.Left;
				textBox.Anchor = (AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right);
				textBox.Visible = true;
				textBox.KeyDown += this.TextBox_KeyDown;
				textBox.Text = item2.Value.ToString();
				textBox.Tag = item2.Key;
			}
		}
	}

	public KeyBindingsEditor()
    {
        this.InitializeComponent();
    }

    private void TextBox_KeyDown(object sender, KeyEventArgs e)
    {
        TextBox textBox = sender as TextBox;
        // Suppressing the key keeps the character out of the box. Escape, Delete and Backspace
        // clear the binding instead of being bound.
        e.Handled = true;
        e.SuppressKeyPress = true;

		if (e.KeyCode == Keys.Escape || e.KeyCode == Keys.Delete || e.KeyCode == Keys.Back)
		{
			textBox.Text = "";
		}
		else
		{
			KeyBindings.KeyBinding key = new KeyBindings.KeyBinding(e);
			textBox.Text = key.ToString();
		}
	}

	protected override void Dispose(bool disposing)
    {
        if (disposing && this.components != null)
        {
            this.components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        this.SuspendLayout();
        base.AutoScaleDimensions = new SizeF(6f, 13f);
        base.AutoScaleMode = AutoScaleMode.Font;
        base.AutoScroll = true;
        base.Name = "KeyBindingsEditor";
        base.Size = new Size(252, 226);
        this.ResumeLayout(false);
    }
}
