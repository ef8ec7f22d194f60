using System;
using System.Linq;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;

/// <summary>
///     Implements a settings page panel with a header.
/// </summary>
[DefaultProperty("HeaderText")]
[DefaultEvent("Click")]
public class PageHeaderPanel : Panel
{
	protected Bitmap CachedImage;
	private bool m_bResizeLocked;
	private Control m_MainControl;
	private IContainer components;
	private Label lblHeaderImage;
	private Label lblHeaderText;
	private Panel pnlHeader;

	/// <summary>
	///     Occurs when the HeaderText property value changes.
	/// </summary>
	public event EventHandler HeaderTextChanged;

	/// <summary>
	///     Raises the HeaderTextChanged event.
	/// </summary>
	private void OnHeaderTextChanged()
	{
		if (HeaderTextChanged != null)
		{
			HeaderTextChanged(this, null);
		}
	}

	/// <summary>
	///     Gets and sets the header text.
	/// </summary>
	[Browsable(true), EditorBrowsable(EditorBrowsableState.Always), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
	public string HeaderText
	{
		get
		{
			return lblHeaderText.Text;
		}
		set
		{
			lblHeaderText.Text = value;
			CachedImage = null;
			OnHeaderTextChanged();
		}
	}

	/// <summary>
	///     Occurs when the header image index changes.
	/// </summary>
	public event EventHandler ImageIndexChanged;

	/// <summary>
	///     Raises the ImageIndexChanged event.
	/// </summary>
	private void OnImageIndexChanged()
	{
		if (ImageIndexChanged != null)
		{
			ImageIndexChanged(this, null);
		}
	}

	[TypeConverter(typeof(System.Windows.Forms.ImageIndexConverter))]
	[DefaultValue(-1)]
	[Category("Behavior")]
	[Description("Gets or sets the index to the image displayed on this page.")]
	public int ImageIndex
	{
		get
		{
			return (lblHeaderImage.ImageIndex);
		}
		set
		{
			lblHeaderImage.ImageIndex = value;
			CachedImage = null;
			OnImageIndexChanged();
		}
	}

	[Browsable(true), EditorBrowsable(EditorBrowsableState.Always), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
	public ImageList HeaderImageList
	{
		get
		{
			return (lblHeaderImage.ImageList);
		}
		set
		{
			lblHeaderImage.ImageList = value;
			CachedImage = null;
		}
	}

	/// <summary>
	///     Overrides the Dock property to disable the property browser.
	/// </summary>
	[Browsable(false), EditorBrowsable(EditorBrowsableState.Never), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public override DockStyle Dock
	{
		get
		{
			return (base.Dock);
		}
		set
		{
			base.Dock = value;
		}
	}

	/// <summary>
	///     Gets or sets the location, hidden from the property browser.
	/// </summary>
	[Browsable(false), EditorBrowsable(EditorBrowsableState.Never), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public Point Origin
	{
		get
		{
			return (base.Location);
		}
		set
		{
			base.Location = value;
		}
	}

	/// <summary>
	///     Initializes a new instance of the PageHeaderPanel class.
	/// </summary>
	public PageHeaderPanel()
	{
		// This call is required by the designer.
		InitializeComponent();

		this.SetStyle(ControlStyles.DoubleBuffer, true);
		this.SetStyle(ControlStyles.AllPaintingInWmPaint, true);
		this.SetStyle(ControlStyles.UserPaint, true);
		this.SetStyle(ControlStyles.SupportsTransparentBackColor, true);
	}

	/// <summary>
	///     Returns true if the control is in design mode.
	/// </summary>
	private bool _DesignMode
	{
		get
		{
			// DesignMode is not set while the constructor runs or on nested controls, so the
			// license usage mode is checked as well.
			return ((this.DesignMode) || (LicenseManager.UsageMode == LicenseUsageMode.Designtime));
		}
	}

	/// <summary>
	///     Paints the cached header image.
	/// </summary>
	protected override void OnPaint(PaintEventArgs e)
	{
		base.OnPaint(e);

		Point pos = new Point(13, 0);

		if (CachedImage == null)
		{
			// OnPaint can run before InitializeComponent has created the header panel; painting
			// nothing is then the only option.
			if (pnlHeader == null)
			{
				return;
			}

			// The bitmap takes the header panel's current size, so a resize must clear the cache
			// or a stale width would be painted.
			CachedImage = new Bitmap(pnlHeader.Width, pnlHeader.Height, e.Graphics);
			Rectangle rec = new Rectangle(0, 0, CachedImage.Width, CachedImage.Height);
			pnlHeader.DrawToBitmap(CachedImage, rec);
		}

		// The header is rendered once into CachedImage and reused on later paints; every setter
		// that changes what the header shows clears the cache so the next paint redraws it.
		PanelPainter.DrawClippedWithPadding(e.Graphics, CachedImage, pos, e.ClipRectangle, this.DisplayRectangle, this.Padding);
	}

	/// <summary>
	///     Paints a background pattern in design mode.
	/// </summary>
	protected override void OnPaintBackground(PaintEventArgs e)
	{
		base.OnPaintBackground(e);

		if (_DesignMode)
		{
			PanelPainter.DrawDashedRectangle(e.Graphics, this.ClientRectangle);
		}
	}

	/// <summary>
	///     Updates the location and size of the background image.
	/// </summary>
	private void SettingsPage_Resize(object sender, System.EventArgs e)
	{
		// The header spans the client width inside the left and right padding, for example 371 -
		// 13 - 13 = 345 with the default size and padding.
		pnlHeader.Width = ClientSize.Width - Padding.Left - Padding.Right;
		CachedImage = null;

		if (m_MainControl != null)
		{
			try
			{
				// Setting the main control's height raises its SizeChanged, and the flag keeps
				// that handler from growing AutoScrollMinSize from a height this method set
				// itself.
				m_bResizeLocked = true;
				m_MainControl.Height = this.Height - this.Padding.Vertical;
			}
			finally
			{
				m_bResizeLocked = false;
			}
		}
	}

	/// <summary>
	///     Gets or sets the control shown in the page.
	/// </summary>
	public Control MainPage
	{
		get
		{
			return (m_MainControl);
		}
		set
		{
			try
			{
				// Logging failures are swallowed so they never stop the main page from being set.
				Logger.Logger6.Log("New main page control: " + value);
			}
			catch
			{
			}

			m_MainControl = value;

			if (value != null)
			{
				value.Parent = this;

				if (value is VisualGDB.Common_GUI.Configuration_editors.ProjectPropertiesEditModel.ProjectContextHost)
				{
					((VisualGDB.Common_GUI.Configuration_editors.ProjectPropertiesEditModel.ProjectContextHost)value).RefreshProjectContext();
				}

				value.Visible = true;
				value.Location = new Point(0, 0);

				//	если настройки выводятся с использованием WPF, то дополнительные действия не нужны
				if (value is System.Windows.Forms.Integration.ElementHost)
				{
					// WPF content hosted in an ElementHost handles its own layout, so scrolling on
					// this panel is turned off rather than sized from the host.
					AutoScrollMinSize = new Size(0, 0);
				}
				else
				{
					value.Dock = DockStyle.Top;

					// A control without a minimum size gets its current height as the minimum, so
					// docking and later resizes never squeeze it below its designed height.
					if (value.MinimumSize == Size.Empty)
					{
						value.MinimumSize = new Size(0, value.Size.Height);
					}

					UpdateScrollMinSize(value.MinimumSize.Width, value.MinimumSize.Height);
				}

				// The main control fills the panel height less the vertical padding, for example
				// 309 - (55 + 13) = 241 with the default size.
				value.Height = this.Height - this.Padding.Vertical;
				// The handler is attached on every assignment and is never removed from a control
				// that is replaced.
				value.SizeChanged += new EventHandler(ActiveChild_MinimumSizeChanged);
			}
		}
	}

	private void UpdateScrollMinSize(int width, int height)
	{
		// The minimum scroll size only ever grows: each call keeps the larger of the current value
		// and the control's size plus padding, so shrinking content never shrinks the scroll area.
		AutoScrollMinSize = new Size(Math.Max(AutoScrollMinSize.Width, width + Padding.Horizontal), Math.Max(AutoScrollMinSize.Height, height + Padding.Vertical));
	}

	private void ActiveChild_MinimumSizeChanged(object sender, EventArgs e)
	{
		if (m_MainControl is System.Windows.Forms.Integration.ElementHost)
		{
			//	для WPF-фреймов автоматическое изменение размера не выполняется
			AutoScrollMinSize = new Size(0, 0);
			return;
		}

		//	для MinimumSize контрола расчитываем новый AutoScrollMinSize контрола
		if (m_MainControl != null && m_bResizeLocked == false)
		{
			// Here the current height is used instead of MinimumSize.Height, so content that grows
			// taller widens the scroll range.
			UpdateScrollMinSize(m_MainControl.MinimumSize.Width, m_MainControl.Size.Height);
		}
	}

	/// <summary>
	///     Disposes the object.
	/// </summary>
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
		this.lblHeaderImage = new Label();
		this.lblHeaderText = new Label();
		this.pnlHeader = new Panel();
		this.pnlHeader.SuspendLayout();
		this.SuspendLayout();
		// 
		// lblHeaderImage
		// 
		this.lblHeaderImage.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
		this.lblHeaderImage.Location = new Point(3, 0);
		this.lblHeaderImage.Name = "lblHeaderImage";
		this.lblHeaderImage.Size = new Size(32, 42);
		this.lblHeaderImage.TabIndex = 0;
		this.lblHeaderImage.TextAlign = ContentAlignment.MiddleCenter;
		// 
		// lblHeaderText
		// 
		this.lblHeaderText.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
		this.lblHeaderText.Location = new Point(41, 0);
		this.lblHeaderText.Name = "lblHeaderText";
		this.lblHeaderText.Size = new Size(330, 42);
		this.lblHeaderText.TabIndex = 1;
		this.lblHeaderText.TextAlign = ContentAlignment.MiddleLeft;
		// 
		// pnlHeader
		// 
		this.pnlHeader.BackColor = SystemColors.Window;
		this.pnlHeader.Controls.Add(this.lblHeaderImage);
		this.pnlHeader.Controls.Add(this.lblHeaderText);
		this.pnlHeader.Dock = DockStyle.Fill;
		this.pnlHeader.Location = new Point(0, 32);
		this.pnlHeader.Name = "pnlHeader";
		this.pnlHeader.Size = new Size(371, 42);
		this.pnlHeader.TabIndex = 2;
		// 
		// PageHeaderPanel
		// 
		this.BackColor = SystemColors.Window;
		this.Padding = new Padding(13, 55, 13, 13);
		this.Size = new Size(371, 309);
		this.Resize += new EventHandler(this.SettingsPage_Resize);
		this.pnlHeader.ResumeLayout(false);
		this.ResumeLayout(false);
	}
}
