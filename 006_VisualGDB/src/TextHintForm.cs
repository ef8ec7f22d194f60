/*
 * A hint control with a text area and an optional bold subtitle line, sized to the rendered text
 * and placed 5 pixels above or below the host's caret bounds. Setting Caption or ApplyStyle
 * resizes it, Bind positions and shows it, and Refresh detaches it and disposes it later.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

internal partial class TextHintForm : Control, IDeviceView
{
	int textHintInformationHeight;
	bool useInformationField;
	
	public TextHintForm()
	{
		InitializeComponent();
		// The subtitle height is read once here and reused by AdjustSize and IsEnabled.
		textHintInformationHeight = label2.Height;
	}
	
	/// <summary>
	/// Text 200 by 30 with a 180-pixel subtitle gives width 210 and height 54, so on Windows the
	/// bounds are 214 by 58. label2 fills the space from below the text to the bottom border.
	/// </summary>
	void AdjustSize()
	{
		SizeF size = textHintTextBox.GetRenderSize();
		SizeF retSize = size;
		
		if (useInformationField)
		{
			SizeF ca = Graphics.FromHwnd(this.Handle).MeasureString(label2.Text, label2.Font);
			ca.Width += 30;
			if (retSize.Width < ca.Width)
				retSize.Width = ca.Width;
			retSize.Height += textHintInformationHeight;
		}
		
		int borderSpace = 2;
		if (!IsWindowsPlatform())
			borderSpace = 10;
		
		SetBounds( 0, 0, (int)retSize.Width + borderSpace*2, (int)retSize.Height + borderSpace*2, BoundsSpecified.Size);
		textHintTextBox.Left = borderSpace;
		textHintTextBox.Top = borderSpace;
		textHintTextBox.Width = (int) retSize.Width+1;
		textHintTextBox.Height = (int) size.Height+1;
		label2.Left = borderSpace;
		label2.Top = textHintTextBox.Bottom;
		label2.Width = (int) retSize.Width;
		label2.Height = Height - label2.Top - borderSpace;
	}
	
	public bool IsEnabled
	{
		get { return useInformationField; }
		set
		{
			label2.Visible = value;
			useInformationField = value;
			if (!value)
				textHintTextBox.Height = Height - 2*textHintTextBox.Top;
			else
				textHintTextBox.Height = Height - 2*textHintTextBox.Top - textHintInformationHeight;
		}
	}
	
	public string Subtitle
	{
		get { return label2.Text; }
		set
		{
			label2.Text = value;
			label2.Visible = true;
		}
	}
	
	public string Caption
	{
		get { return textHintTextBox.Text; }
		set
		{
			textHintTextBox.Text = value;
			AdjustSize();
		}
	}
	
	public void SetWidth(int value)
	{
		if (textHintTextBox.RenderOffset != value)
			textHintTextBox.RenderOffset = value;
	}
	
	public void ApplyStyle(IRegisterMap value)
	{
		textHintTextBox.Colors = value;
		AdjustSize();
	}
	
	/// <summary>
	/// Parent is read before it is cleared; disposal is deferred through BeginInvoke so that it
	/// runs after the current message.
	/// </summary>
	public new void Refresh()
	{
		Hide();
		Parent.BeginInvoke(new DisposeDelegate(Dispose));
		Parent = null;
	}

	bool IsWindowsPlatform()
	{
		var platformId = Environment.OSVersion.Platform;
		return platformId != PlatformID.MacOSX && platformId != PlatformID.Unix;
	}

	/// <summary>
	/// The caret bounds are moved into the parent's coordinates. If the result lands above the top,
	/// the hint flips below the caret; if it lands past the virtual screen height minus the hint's
	/// height, it flips above.
	/// </summary>
	public void Render(IWindowHost ctrl, bool aboveCaret)
	{
		Point ctrlPoint = Parent.PointToScreen(new Point(0, 0));
		Rectangle caretScreenRect = ctrl.Bounds;
		caretScreenRect.Offset(-ctrlPoint.X, -ctrlPoint.Y);
		int y;
		if (aboveCaret)
			y = caretScreenRect.Top - 5 - Height;
		else
			y = caretScreenRect.Bottom+5;
		if (y < 0)
			y = caretScreenRect.Bottom+5;
		else if (y > SystemInformation.VirtualScreen.Height - Height)
			y = caretScreenRect.Top - 5 - Height;
		Top = y;
		Left = caretScreenRect.Left;
	}

	public void Bind(IWindowHost ctrl, bool aboveCaret)
	{
		Render(ctrl, aboveCaret);
		Show();
		// Visibility is set again here because the Subtitle setter always makes label2 visible.
		label2.Visible = useInformationField;
	}
	
	bool IDeviceView.Visible
	{
		get { return Visible; }
	}
	
	private delegate void DisposeDelegate();
}
