/*
 * Holds three separate pieces of editor UI and logic: an owner-drawn, scrollable suggestion list,
 * a dialog for choosing a code engine, and the base of create-from-usage code actions. The list
 * asks its owner for each row's text and icon through an event while painting, so it stores only
 * the item count, the row height and the selection. The dialog fills a product name into its
 * labels and enables Continue only once a radio button is checked. A create-from-usage action
 * scans tokens at a diagnostic location into a UsageInfo. Before its edit runs, it re-scans that
 * spot in the current text and converts the positions to buffer offsets.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;
using ZalmeZa;

/// <summary>
/// Virtual list: it holds no item data and raises ItemDataRequest for each visible row on every
/// paint, so the owner must keep its data in step with the count given to ComputeSize.
/// </summary>
public class SuggestionListControl : UserControl
{
	/// <summary>
	/// Pixel gap between the icon column and the selection rectangle; it is also added to the width
	/// that ComputeSize returns.
	/// </summary>
	const int selBorderWidth = 2;
	public delegate void ItemDataRequestHandler(int itemIndex, ref int imageIndex, ref string text, ref bool isBold, ref Image extraImage);
	NonSelectableScrollBar scrollBar;


	int itemCount;
	const int gap = 4;
	/// <summary>
	/// Row height in pixels; it stays 0 until ComputeSize runs, and the paint, key, mouse and wheel
	/// handlers return early while it is 0.
	/// </summary>
	int itemHeight;
	/// <summary>
	/// Index of the selected item, or -1 when nothing is selected; it is not clamped against
	/// FirstVisible, so it can lie outside the visible rows.
	/// </summary>
	int selectedIndex;
	ImageList imageList;
	Font boldFont;

	public string EmptyMessage = "(all suggestions filtered out)";
	public Color SelectedTextColor = SystemColors.HighlightText;

	public Color SelectionColor = SystemColors.Highlight;

	/// <summary>
	/// Sizes the list for its content and stores the count, image list and row height that painting
	/// uses. Example: text 100x13, 16x16 icons, 25 items and at most 10 visible give itemHeight =
	/// max(13,16)+4 = 20 and a visible scroll bar, so the result is (100+2+16+17) x 200 when the
	/// scroll bar keeps its 17-pixel width.
	/// </summary>
	public Size ComputeSize(Size textSize, int _itemCount, int _maxVisibleItemCount, ImageList _imageList)
	{
		// With no items, the empty message is measured instead, so a one-row control is still wide
		// enough to show it; a handle must exist before a Graphics can be taken from it.
		if (_itemCount == 0)
		{
			if (!this.IsHandleCreated)
				CreateHandle();

			using (var gfx = Graphics.FromHwnd(this.Handle))
				textSize = Size.Ceiling(gfx.MeasureString(EmptyMessage, Font, new Point(0, 0), this.strFormat));
				
		}

		itemHeight = Math.Max(textSize.Height, ImageSize.Height) + gap;
		itemCount = _itemCount;
		imageList = _imageList;

		int scrollBarWidth = 0;
		bool hasScroll = _itemCount > _maxVisibleItemCount;
		scrollBar.Visible = hasScroll;

		if (hasScroll)
			scrollBarWidth += scrollBar.Width;

		

		Recalc();

		// The result keeps at least one row of height, so the empty message has room.
		int visibleItemCount = Math.Min(_itemCount, _maxVisibleItemCount);
		visibleItemCount = Math.Max(1, visibleItemCount);

		return new Size(textSize.Width +
						selBorderWidth +
						ImageSize.Width +
						scrollBarWidth,
						visibleItemCount * itemHeight);
	}

	#region Enhanced High-DPI Support
	/// <summary>
	/// Icon size used for layout and drawing: 16x16 without an image list, else the list's size
	/// scaled by the DPI factor on high-DPI screens.
	/// </summary>
	private Size ImageSize
	{
		get
		{
			if (imageList == null)
				return new Size(16, 16);

			if (!CompletionFormBase.IsHighDpi())
				return imageList.ImageSize;

			var dpiScale = CompletionFormBase.GetDpiScale();
			Size size = Size.Round(new SizeF(imageList.ImageSize.Width * dpiScale.Width,
				imageList.ImageSize.Height * dpiScale.Height));
				
			return size;
		}
	}
	#endregion

	/// <summary>
	/// Fits the scroll bar to the current height. With Maximum = itemCount-1 and LargeChange =
	/// visible, the bar's highest reachable Value is itemCount-visible, so the last page fills the
	/// view (25 items, 10 visible: up to 15). When no scrolling is needed, the view goes back to
	/// the first item.
	/// </summary>
	private void Recalc()
	{
		if (itemHeight == 0)
			return;

		int visible = this.Height / itemHeight;

		if (visible > 1 && itemCount > visible)
		{
			scrollBar.Visible = true;
			scrollBar.Maximum = itemCount - 1;
			scrollBar.LargeChange = visible;
		}
		else
		{
			scrollBar.Visible = false;
			scrollBar.Value = 0;
		}
	}
    public int ItemCount
	{
		get
		{
			return itemCount;
		}
	}
	public event ItemDataRequestHandler ItemDataRequest;

	/// <summary>
	/// Index of the item drawn in the top row; it is the scroll bar's value.
	/// </summary>
	int FirstVisible { get { return scrollBar.Value; } }
	StringFormat strFormat;
	public SuggestionListControl()
	{
		InitializeComponent();

		// Double buffering with all painting in WM_PAINT avoids flicker when the list repaints on
		// every key press and scroll.
		this.SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.Selectable, true);
		this.SetStyle(ControlStyles.EnableNotifyMessage, true);

		// A clone of the typographic format is used so that changing its vertical alignment does
		// not alter the shared static instance.
		strFormat = (StringFormat)StringFormat.GenericTypographic.Clone();
		strFormat.LineAlignment = StringAlignment.Center;

		#region Enhanced High-DPI Support
		if (CompletionFormBase.IsHighDpi())
			scrollBar.Width = (int)(scrollBar.Width * CompletionFormBase.GetDpiScale().Width);
		#endregion
	}

	/// <summary>
	/// Draws rows from FirstVisible on, pulling each row's data from ItemDataRequest. Rows past the
	/// item count get no data and draw no icon.
	/// </summary>
	protected override void OnPaint(PaintEventArgs e)
	{
		base.OnPaint(e);
		if (itemHeight <= 0)
			return;

		if (itemCount == 0)
		{
			Rectangle textRect = Rectangle.FromLTRB(selBorderWidth, 0, this.Width, itemHeight);
			using (Brush brText = new SolidBrush(ForeColor))
				e.Graphics.DrawString(EmptyMessage, Font, brText, textRect, strFormat);
					
			return;
		}


        var iconSize = ImageSize;
        bool isHighDpi = CompletionFormBase.IsHighDpi();
		using (Brush hiliteText = new SolidBrush(SelectedTextColor))
		using (Brush ordinaryText = new SolidBrush(ForeColor))
		{
			// Rounds up so a partly visible last row is drawn too: Height 205 with 20-pixel rows
			// gives (205+19)/20 = 11 rows.
			int visibleItemCount = ((Height + itemHeight - 1) / itemHeight);

			for (int rowNum = 0; rowNum < visibleItemCount; rowNum++)
            {
				try
				{
					string txt = null;
					int imageIndex = -1;
					bool isBold = false;
					Image extraImg = null;
				
					if (ItemDataRequest != null)
					{
						if (FirstVisible + rowNum < itemCount)
							ItemDataRequest(FirstVisible + rowNum, ref imageIndex, ref txt, ref isBold, ref extraImg);
					}
					
					// The icon index is checked against the image list, so -1 (no data supplied)
					// or an out-of-range index skips the icon and its overlay.
					if (imageIndex >= 0 && imageIndex < imageList.Images.Count)
					{
						if (isHighDpi)
							e.Graphics.DrawImage(imageList.Images[imageIndex],
								new Rectangle(0, rowNum*itemHeight, iconSize.Width, iconSize.Height));
						else
							imageList.Draw(e.Graphics, 0, rowNum*itemHeight, imageIndex);

						if (extraImg != null)
							e.Graphics.DrawImage(extraImg, new Point(0, rowNum*itemHeight + iconSize.Height - extraImg.Height));
					}
						

					int right = this.Width - 1;
					if (scrollBar.Visible)
						right -= scrollBar.Width;

					var rowTextBounds = Rectangle.FromLTRB(iconSize.Width + selBorderWidth, rowNum * itemHeight, right, (rowNum + 1) * itemHeight);
					var sampleBrush = ordinaryText;

					// In focus-only mode, the selected row gets an outline in the selection colour
					// and keeps normal text; otherwise it is filled and drawn with the highlight
					// text colour.
					if (FirstVisible + rowNum == selectedIndex)
					{
						if (grayOut)
						{
							using (var pen = new Pen(SelectionColor))
								e.Graphics.DrawRectangle(pen, rowTextBounds);
						}
						else
						{
							using (var br = new SolidBrush(SelectionColor))
								e.Graphics.FillRectangle(br, rowTextBounds);
							sampleBrush = hiliteText;
						}
					}

					e.Graphics.DrawString(txt, isBold ? this.BoldFont : Font, sampleBrush, rowTextBounds, strFormat);
				}
				catch { }
			}
		}
	}

	/// <summary>
	/// Set through SetSelectedIndex and cleared by a mouse click; it selects the outline-only
	/// selection style.
	/// </summary>
	bool grayOut;
	public bool IsFocusOnly { get { return grayOut; } }


	/// <summary>
	/// Sets the selection, scrolls it into view and raises SelectionChanged. Indices past the end
	/// are clamped to the last item; with zero items that gives -1, which only repaints. Example
	/// with 25 items, 10 visible rows and FirstVisible 0: index 12 scrolls to min(12,15)=12, and
	/// index 22 scrolls to min(22,15)=15.
	/// </summary>
	public void SetSelectedIndex(int index, bool grayOut = false)
	{
		if (index >= itemCount)
			index = itemCount - 1;

		selectedIndex = index;
		this.grayOut = grayOut;
		
		if (index == -1)
		{
			Invalidate();
			if (SelectionChanged != null)
				SelectionChanged(this, EventArgs.Empty);
			return;
		}

		int visible = this.Height / itemHeight;
		if (selectedIndex < FirstVisible)
			scrollBar.Value = selectedIndex;
		else if (selectedIndex >= FirstVisible + visible)
		{
			int firstImp = Math.Min(index, itemCount - visible);
			if (firstImp < 0) firstImp = 0;
			scrollBar.Value = firstImp;
		}

		Invalidate();
		if (SelectionChanged != null)
			SelectionChanged(this, EventArgs.Empty);
	}

	/// <summary>
	/// Moves the selection by key. Down scrolls one row first when the selection sits on the last
	/// visible row, then moves; PageDown first jumps to the last visible row, and only then moves a
	/// page and scrolls.
	/// </summary>
	protected override void OnKeyDown(KeyEventArgs e)
	{
		base.OnKeyDown(e);
		if (itemHeight == 0)
			return;

		int visible = this.Height / itemHeight;

		switch (e.KeyCode)
		{
			case Keys.Down:
				if ((selectedIndex >= FirstVisible + visible - 1) && (selectedIndex < itemCount - 1))
				{
					scrollBar.Value++;
				}
				SetSelectedIndex(selectedIndex + 1);
				break;

			case Keys.Up:
				SetSelectedIndex(Math.Max(0, selectedIndex - 1));
				break;

			case Keys.PageDown:
				if (selectedIndex < FirstVisible + visible - 1)
					SetSelectedIndex(FirstVisible + visible - 1);
				else
				{
					SetSelectedIndex(selectedIndex + visible);
					scrollBar.Value = Math.Max(0, selectedIndex - visible + 1);
				}
				break;

			case Keys.PageUp:
				if (selectedIndex > FirstVisible)
					SetSelectedIndex(FirstVisible);
				else
					SetSelectedIndex(Math.Max(0, selectedIndex - visible));
				break;

			case Keys.Home:
                SetSelectedIndex(0);
				break;

			case Keys.End:
				SetSelectedIndex(itemCount - 1);
				break;
		}
	}

	/// <summary>
	/// A click selects the row under the pointer; clicks below the last item are ignored and always
	/// end the focus-only style.
	/// </summary>
	private void SuggestionListControl_MouseDown(object sender, MouseEventArgs e)
	{
		if (itemHeight == 0)
			return;

		int newIndex = e.Y / itemHeight + FirstVisible;
		if (newIndex < 0 || newIndex >= itemCount)
			return;

		selectedIndex = newIndex;
		this.grayOut = false;
		Invalidate();

		if (SelectionChanged != null)
			SelectionChanged(this, EventArgs.Empty);
	}

	protected override void OnSizeChanged(EventArgs e)
	{
		base.OnSizeChanged(e);
        Recalc();
		Invalidate();
	}

	private void vScrollBar1_Scroll(object sender, ScrollEventArgs e)
	{
		this.Invalidate();
	}

	/// <summary>
	/// Each wheel notch of 120 moves three rows (120/40); the new value is clamped to
	/// 0..ItemCount-visible, the same limit Recalc gives the scroll bar.
	/// </summary>
	protected override void OnMouseWheel(MouseEventArgs e)
	{
		base.OnMouseWheel(e);
		if (itemHeight == 0)
			return;
		int newVal = scrollBar.Value - (e.Delta / 40);
		int visible = this.Height / itemHeight;
		int maxAllowed = Math.Max(0, ItemCount - visible);
		if (newVal < 0)
			newVal = 0;
		else if (newVal >= maxAllowed)
			newVal = maxAllowed;
		scrollBar.Value = newVal;
		Invalidate();
	}

	public int SelectedIndex { get { return selectedIndex; } }
	
	public event EventHandler SelectionChanged;

	/// <summary>
	/// Pixel offset of the selected row from the control's top, or 0 when nothing is selected or
	/// the selection is above the view.
	/// </summary>
	public int GetSelectedOffset()
	{
		if (selectedIndex == -1 || selectedIndex < FirstVisible) return 0;
		return (selectedIndex - FirstVisible) * itemHeight;
	}

    public IntPtr ScrollBarHandle { get { return scrollBar.Handle; } }

	#region Component Designer generated code
	/// <summary> 
	/// Required designer variable.
	/// </summary>
	private System.ComponentModel.IContainer components = null;

	/// <summary> 
	/// Clean up any resources being used.
	/// </summary>
	protected override void Dispose(bool disposing)
	{
		if (disposing)
		{
			if (components != null)
			{
				components.Dispose();
			}
		}
		base.Dispose(disposing);
	}

	/// <summary>
	/// Required method for Designer support - do not modify
	/// the contents of this method with the code editor.
	/// </summary>
	private void InitializeComponent()
	{
		this.scrollBar = new NonSelectableScrollBar();
		this.SuspendLayout();
		// 
		// vScrollBar1
		// 
		this.scrollBar.Dock = System.Windows.Forms.DockStyle.Right;
		this.scrollBar.Location = new System.Drawing.Point(133, 0);
		this.scrollBar.Name = "vScrollBar1";
		this.scrollBar.Size = new System.Drawing.Size(17, 150);
		this.scrollBar.TabIndex = 0;
		this.scrollBar.Scroll += new System.Windows.Forms.ScrollEventHandler(this.vScrollBar1_Scroll);
		// 
		// SuggestionListControl
		// 
		this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
		this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
		this.Controls.Add(this.scrollBar);
		this.Name = "SuggestionListControl";
        this.MouseDown += new System.Windows.Forms.MouseEventHandler(SuggestionListControl_MouseDown);
        this.ResumeLayout(false);

	}
	#endregion

	/// <summary>
	/// Bold variant of Font, created on first use and cached until Font is assigned again.
	/// </summary>
	public Font BoldFont
	{
		get
		{
			if (boldFont == null && Font != null)
				boldFont = new Font(Font, FontStyle.Bold);
 
			return boldFont;
		}
	}

	/// <summary>
	/// Assigning a font drops the cached bold font so the next BoldFont read builds it from the new
	/// font.
	/// </summary>
	public override Font Font
	{
		get { return base.Font; }
		set
		{
			base.Font = value;
			boldFont = null;
		}
	}
}

public class EngineSelectionDialog : FormBase
{
	/// <summary>
	/// The {ProductName} placeholder in the text of each top-level control is replaced by the given
	/// product name.
	/// </summary>
	public EngineSelectionDialog(string productName)
	{
		InitializeComponent();

		foreach (Control ctrl in Controls)
			ctrl.Text = ctrl.Text.Replace("{ProductName}", productName);
	}

	/// <summary>
	/// Both choices are cleared when the dialog appears and Continue is re-evaluated, so the user
	/// must make an explicit choice before continuing.
	/// </summary>
	protected override void OnShown(EventArgs e)
	{
		base.OnShown(e);
		rbClang.Checked = rbVax.Checked = false;
		onChange(this, EventArgs.Empty);
	}

	public bool UseClangEngine
	{
		get { return rbClang.Checked; }
		set { rbClang.Checked = value; }
	}

	/// <summary>
	/// Continue stays disabled while neither radio button is checked.
	/// </summary>
	private void onChange(object sender, EventArgs e)
	{
		this.btnContinue.Enabled = rbClang.Checked || rbVax.Checked;
	}

	#region Component Designer generated code
	/// <summary>
	/// Required designer variable.
	/// </summary>
	private System.ComponentModel.IContainer components = null;

	/// <summary> 
	/// Clean up any resources being used.
	/// </summary>
	protected override void Dispose(bool disposing)
	{
		if (disposing)
		{
			if (components != null)
			{
				components.Dispose();
			}
		}
		base.Dispose(disposing);
	}

	#region Windows Form Designer generated code

	/// <summary>
	/// Required method for Designer support - do not modify
	/// the contents of this method with the code editor.
	/// </summary>
	private void InitializeComponent()
	{
        this.btnContinue = new System.Windows.Forms.Button();
        this.lblVax1 = new System.Windows.Forms.Label();
        this.lblVax2 = new System.Windows.Forms.Label();
        this.rbClang = new System.Windows.Forms.RadioButton();
        this.rbVax = new System.Windows.Forms.RadioButton();
        this.lblVax3 = new System.Windows.Forms.Label();
        this.SuspendLayout();
        // 
        // btnContinue
        // 
        this.btnContinue.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
        this.btnContinue.DialogResult = System.Windows.Forms.DialogResult.OK;
        this.btnContinue.Location = new System.Drawing.Point(514, 158);
        this.btnContinue.Name = "button1";
        this.btnContinue.Size = new System.Drawing.Size(75, 23);
        this.btnContinue.TabIndex = 0;
        this.btnContinue.Text = "Continue";
        this.btnContinue.UseVisualStyleBackColor = true;
        // 
        // lblVax1
        // 
        this.lblVax1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
        | System.Windows.Forms.AnchorStyles.Right)));
        this.lblVax1.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        this.lblVax1.Location = new System.Drawing.Point(12, 9);
        this.lblVax1.Name = "label1";
        this.lblVax1.Size = new System.Drawing.Size(577, 25);
        this.lblVax1.TabIndex = 2;
        this.lblVax1.Text = "Visual Assist X Detected";
        this.lblVax1.TextAlign = System.Drawing.ContentAlignment.TopCenter;
        // 
        // lblVax2
        // 
        this.lblVax2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
        | System.Windows.Forms.AnchorStyles.Right)));
        this.lblVax2.Location = new System.Drawing.Point(14, 43);
        this.lblVax2.Name = "label2";
        this.lblVax2.Size = new System.Drawing.Size(575, 37);
        this.lblVax2.TabIndex = 3;
        this.lblVax2.Text = "{ProductName} has detected that you are using Visual Assist X. Please select whic" +
"h engine to use for {ProductName} projects:";
        // 
        // rbClang
        // 
        this.rbClang.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
        | System.Windows.Forms.AnchorStyles.Right)));
        this.rbClang.AutoSize = true;
        this.rbClang.Location = new System.Drawing.Point(29, 83);
        this.rbClang.Name = "rbClang";
        this.rbClang.Size = new System.Drawing.Size(562, 17);
        this.rbClang.TabIndex = 4;
        this.rbClang.TabStop = true;
        this.rbClang.Text = "Use {ProductName} Clang advanced IntelliSense + refactoring. Visual Assist X will" +
" ignore {ProductName} projects.";
        this.rbClang.UseVisualStyleBackColor = true;
        this.rbClang.CheckedChanged += new System.EventHandler(this.onChange);
        // 
        // rbVax
        // 
        this.rbVax.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
        | System.Windows.Forms.AnchorStyles.Right)));
        this.rbVax.AutoSize = true;
        this.rbVax.Location = new System.Drawing.Point(29, 106);
        this.rbVax.Name = "rbVax";
        this.rbVax.Size = new System.Drawing.Size(443, 17);
        this.rbVax.TabIndex = 4;
        this.rbVax.TabStop = true;
        this.rbVax.Text = "Use Visual Assist X + native VS engine. GCC-specific code may produce error messa" +
"ges.";
        this.rbVax.UseVisualStyleBackColor = true;
        // 
        // lblVax3
        // 
        this.lblVax3.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
        | System.Windows.Forms.AnchorStyles.Right)));
        this.lblVax3.Location = new System.Drawing.Point(12, 134);
        this.lblVax3.Name = "label3";
        this.lblVax3.Size = new System.Drawing.Size(575, 19);
        this.lblVax3.TabIndex = 3;
        this.lblVax3.Text = "You can change this setting for each project via {ProductName} Project Properties" +
" -> IntelliSense Settings.";
        // 
        // VAXDialog
        // 
        this.AcceptButton = this.btnContinue;
        this.ClientSize = new System.Drawing.Size(601, 193);
        this.Controls.Add(this.rbVax);
        this.Controls.Add(this.rbClang);
        this.Controls.Add(this.lblVax3);
        this.Controls.Add(this.lblVax2);
        this.Controls.Add(this.lblVax1);
        this.Controls.Add(this.btnContinue);
        this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
        this.Name = "VAXDialog";
        this.Text = "Visual Assist X Detected";
        this.ResumeLayout(false);
        this.PerformLayout();

	}

	#endregion
	#endregion

    private System.Windows.Forms.Button btnContinue;
    private System.Windows.Forms.Label lblVax1;
    private System.Windows.Forms.Label lblVax2;
    private System.Windows.Forms.RadioButton rbClang;
    private System.Windows.Forms.RadioButton rbVax;
    private System.Windows.Forms.Label lblVax3;
}

/// <summary>
/// Base of the create-from-usage actions. Create builds the action from a diagnostic; later,
/// Matches re-analyzes the same spot in the current text, converts the positions to buffer offsets
/// and calls the subclass's ApplyEdit.
/// </summary>
internal abstract class CreateFromUsageAction : IHierarchyNode
{
	protected readonly UsageInfo Info;
	protected readonly ActionContext Context;

	protected abstract bool ApplyEdit(SourceInsights insights, SourceCoordinates coordinates, UsageLocation location);

	protected CreateFromUsageAction(UsageInfo info, ActionContext context)
	{
		this.Info = info;
		this.Context = context;
	}

	/// <summary>
	/// Picks the action kind: a constructor stub for constructor usages with arguments, a function
	/// stub for other usages with arguments, a variable stub for an assignment, and null otherwise.
	/// Exceptions are logged and turned into null, so a failed analysis offers no action.
	/// </summary>
	public static CreateFromUsageAction Create(AnnotatedSpan annotation, SourceFileSession session, ITextBuffer buffer, string[] fileLines)
	{
		try
		{
			UsageFlags flags = new UsageFlags(annotation);
			UsageKind kind = flags.Kind;
			// Only usage kinds in the Variable..Constructor range can produce an action.
			if (kind < UsageKind.Variable || kind > UsageKind.Constructor)
				return null;

			UsageInfo info = Analyze(annotation.Span.iStartLine, annotation.Span.iStartIndex, session, buffer, fileLines);
			if (!info.IsValid)
				return null;

			ActionContext context = new ActionContext { Project = session, TextBuffer = buffer };

			if (info.HasArguments)
			{
				if (flags.Kind == UsageKind.Constructor)
					return new ConstructorStub(info, context, true);

				return new CreateFunctionStubAction(info, context, string.Format("Create function/method stub for '{0}'", info.Name));
			}

			if (info.HasAssignment)
				return new VariableStub(info, context);

			return null;
		}
		catch (Exception ex)
		{
			session.EngineLog.LogException(ex, "while trying to build a create-from-use action");
			return null;
		}
	}

	/// <summary>
	/// Token scan from the diagnostic location. It reads the identifier, then an argument list or
	/// an assignment, then finds the enclosing expression chain. Positions that are not found stay
	/// Invalid, and the Has* properties of the result test exactly that.
	/// </summary>
	internal static UsageInfo Analyze(int fileLine, int fileIndex, SourceFileSession session, ITextBuffer buffer, string[] fileLines)
	{
		UsageInfo result = default(UsageInfo);
		result.Start = SourceCoordinates.Invalid;
		result.ExpressionEnd = SourceCoordinates.Invalid;
		result.ExpressionSpan = new SourceRange(SourceCoordinates.Invalid, SourceCoordinates.Invalid);
		result.ArgumentsEnd = SourceCoordinates.Invalid;
		result.AssignmentSpan = new SourceRange(SourceCoordinates.Invalid, SourceCoordinates.Invalid);

		using (var tokenizer = new PreprocessorLines.LineTokenizer(session, fileLines, fileLine, fileIndex, buffer))
		{
			bool haveFirstToken = true;

			bool inArgs = false;
			bool afterAssignment = false;
			int nParenthesisToHandle = 0;
			SourceCoordinates assignmentStart = SourceCoordinates.Invalid;
			SourceCoordinates lastArgStart = SourceCoordinates.Invalid;
			int argParenthesisLevel = 0;

			foreach (var token in tokenizer.EnumerateTokens(true, fileIndex, -1, false))
			{
				if (haveFirstToken)
				{
					// A non-identifier first token returns the result with Start still invalid, so
					// IsValid is false and callers drop the usage.
					if (token.Token.Category != CharClassifier.KeywordCategory.Identifier)
						return result;

					if (token.Line != fileLine || token.Token.Start != fileIndex)
						throw new Exception("Error location is not pointing at start of token");

					result.Start = new SourceCoordinates(token.Line, token.Token.Start);
					result.Name = tokenizer.GetTokenText(token);
					haveFirstToken = false;
				}
				else if (!inArgs && !afterAssignment)
				{
					string curText = tokenizer.GetTokenText(token);

					// Only "(" or "=" right after the name is analyzed further; any other token
					// ends the forward scan.
					if (curText == "(")
					{
						lastArgStart = new SourceCoordinates(token.Line, token.Token.Start);
						inArgs = true;
					}
					else if (curText == "=")
						afterAssignment = true;
					else
						break;
				}
				else if (inArgs)
				{
					string curText = tokenizer.GetTokenText(token);

					if (curText == "(")
						argParenthesisLevel++;
					else if (curText == ")")
					{
						argParenthesisLevel--;
						if (argParenthesisLevel < 0)
						{
							// Counts the tokens seen inside the parentheses: for foo() nothing was
							// seen, so ArgumentsEnd is the "(" position; for foo(a, b) three
							// tokens were seen, so it is the closing ")".
							if (nParenthesisToHandle == 0)
								result.ArgumentsEnd = lastArgStart;
							else
								result.ArgumentsEnd = new SourceCoordinates(token.Line, token.Token.Start);
							break;
						}
					}

					nParenthesisToHandle++;
				}
				else
				{
					// The assignment span runs from the first token after "=" to the ";" position:
					// for x = 5; it covers from 5 up to the semicolon.
					if (!assignmentStart.Valid)
						assignmentStart = new SourceCoordinates(token.Line, token.Token.Start);

					if (tokenizer.GetTokenText(token) == ";")
					{
						result.AssignmentSpan = new SourceRange(assignmentStart, new SourceCoordinates(token.Line, token.Token.Start));
						break;
					}
				}
			}


			// The expression chain reader must find a valid span around the location, otherwise
			// analysis fails with an exception that Create logs.
			var found = CppIntelliSenseSource.ExpressionChainReader.ReadChain(tokenizer, tokenizer.EnumerateTokens(false, fileIndex, -1, false), false);
			if (found == null)
				throw new Exception(string.Format("Cannot determine the span of the expression at ({0},{1})", fileLine, fileIndex));

			result.ExpressionSpan = found.GetSpan();
			if (!result.ExpressionSpan.IsValid())
				throw new Exception(string.Format("Cannot determine the span of the expression at ({0},{1})", fileLine, fileIndex));

			bool haveAssignment = false;
			int toSkip = 1;
			// Skips the first token of the expression span; if the next token is "=",
			// ExpressionEnd becomes the start of the token after it, which is what HasInitializer
			// tests.
			foreach (var token in tokenizer.EnumerateTokens(false, result.ExpressionSpan.Start.CharOffset, result.ExpressionSpan.Start.Line, false))
			{
				if (toSkip > 0)
				{
					toSkip--;
					continue;
				}

				if (tokenizer.GetTokenText(token) == "=")
					haveAssignment = true;
				else if (haveAssignment)
				{
					result.ExpressionEnd = new SourceCoordinates(token.Line, token.Token.Start);
					break;
				}
				else
					break;
			}
		}

		return result;
	}

	/// <summary>
	/// Re-checks the usage against the current text, since edits may have happened after the
	/// diagnostic. It maps the stored start through insights, re-runs Analyze on the current buffer
	/// lines, and converts all seven positions to character offsets before ApplyEdit. Failures are
	/// reported as exceptions.
	/// </summary>
	public bool Matches(SourceInsights insights)
	{
		SourceCoordinates errorLoc = insights.MapSourceCoordinates(Info.Start, AdornmentSet.ParseOptions.None);
		if (!errorLoc.Valid)
			throw new Exception("The code modifications since last check interfere with create-from-usage logic");

		var lines = Context.TextBuffer.GetText()?.Split(new char[] { '\n' });

		UsageInfo loc = Analyze(errorLoc.Line, errorLoc.CharOffset, Context.Project, Context.TextBuffer, lines);
		if (!loc.IsValid)
			throw new Exception("The code modifications since last check interfere with create-from-usage logic");

		IVsTextLines textLines = Context.TextBuffer.GetTextLines();

		var data = new UsageLocation[1];
		SourceText doc = Context.Project.CodeEngine.GetSourceText(Context.Project.FilePath);

		if (doc == null)
			throw new Exception("Cannot get the contents of " + Context.Project.FilePath);

		data[0].Info = loc;
		LineMarker.UpdateOffsets<UsageLocation>(doc.Content, data, new TextOffsetMarshaler(textLines));

		return ApplyEdit(insights, errorLoc, data[0]);
	}

	public virtual IHierarchyNode Parent
	{
		get { return null; }
	}

	public virtual IHierarchyNode[] Children
	{
		get { return null; }
	}

	/// <summary>
	/// Line/column positions of a usage; a field left as Invalid means that part was not found.
	/// </summary>
	public struct UsageInfo
	{
		public SourceCoordinates Start;
		public string Name;
		public SourceCoordinates ExpressionEnd;
		public SourceRange ExpressionSpan;
		public SourceCoordinates ArgumentsEnd;
		public SourceRange AssignmentSpan;

		public bool HasArguments
		{
			get { return ArgumentsEnd.Valid; }
		}

		public bool HasInitializer
		{
			get { return ExpressionEnd.Valid; }
		}

		public bool HasAssignment
		{
			get { return AssignmentSpan.IsValid(); }
		}

		public bool IsValid
		{
			get { return Start.Valid && !string.IsNullOrEmpty(Name); }
		}
	}

	/// <summary>
	/// Gives LineMarker.UpdateOffsets access to the seven positions of a UsageLocation. Indices
	/// 0..6 must map to the same fields in ReadOffset and WriteOffset.
	/// </summary>
	private class TextOffsetMarshaler : LineMarker.IOffsetAccessor<UsageLocation>
	{
		private IVsTextLines lines;

		public TextOffsetMarshaler(IVsTextLines lines)
		{
			this.lines = lines;
		}

		public int FieldCount
		{
			get { return 7; }
		}

		/// <summary>
		/// Converts a line/column position to an absolute buffer position through the text lines;
		/// invalid positions read as 0, and a failing conversion throws.
		/// </summary>
		public int ReadOffset(ref UsageLocation data, int idx)
		{
			SourceCoordinates loc;
			switch (idx)
			{
				case 0:
					loc = data.Info.Start;
					break;
				case 1:
					loc = data.Info.ExpressionEnd;
					break;
				case 2:
					loc = data.Info.ExpressionSpan.Start;
					break;
				case 3:
					loc = data.Info.ExpressionSpan.End;
					break;
				case 4:
					loc = data.Info.ArgumentsEnd;
					break;
				case 5:
					loc = data.Info.AssignmentSpan.Start;
					break;
				case 6:
					loc = data.Info.AssignmentSpan.End;
					break;
				default:
					return 0;
			}

			if (!loc.Valid)
				return 0;

			int result;
			Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(lines.GetPositionOfLineIndex(loc.Line, loc.CharOffset, out result));
			return result;
		}

		/// <summary>
		/// Stores an offset for the field at idx, or -1 when the matching position is invalid, so
		/// consumers can tell a missing position from offset 0.
		/// </summary>
		public void WriteOffset(ref UsageLocation data, int idx, int offset)
		{
			SourceCoordinates loc;

			switch (idx)
			{
				case 0:
					if (data.Info.Start.Valid)
						data.StartOffset = offset;
					else
						data.StartOffset = -1;
					break;
				case 1:
					if (data.Info.ExpressionEnd.Valid)
						data.ExpressionEndOffset = offset;
					else
						data.ExpressionEndOffset = -1;
					break;
				case 2:
					loc = data.Info.ExpressionSpan.Start;
					if (loc.Valid)
						data.ExpressionSpanStartOffset = offset;
					else
						data.ExpressionSpanStartOffset = -1;
					break;
				case 3:
					loc = data.Info.ExpressionSpan.End;
					if (loc.Valid)
						data.ExpressionSpanEndOffset = offset;
					else
						data.ExpressionSpanEndOffset = -1;
					break;
				case 4:
					if (data.Info.ArgumentsEnd.Valid)
						data.ArgumentsEndOffset = offset;
					else
						data.ArgumentsEndOffset = -1;
					break;
				case 5:
					loc = data.Info.AssignmentSpan.Start;
					if (loc.Valid)
						data.AssignmentStartOffset = offset;
					else
						data.AssignmentStartOffset = -1;
					break;
				case 6:
					loc = data.Info.AssignmentSpan.End;
					if (loc.Valid)
						data.AssignmentEndOffset = offset;
					else
						data.AssignmentEndOffset = -1;
					break;
				default:
					return;
			}
		}
	}

	/// <summary>
	/// A UsageInfo together with its positions turned into buffer offsets; -1 marks a position that
	/// was not found.
	/// </summary>
	protected struct UsageLocation
	{
		public UsageInfo Info;
		public int StartOffset;
		public int ExpressionEndOffset;
		public int ExpressionSpanStartOffset;
		public int ExpressionSpanEndOffset;
		public int ArgumentsEndOffset;
		public int AssignmentStartOffset;
		public int AssignmentEndOffset;
	}

	public struct ActionContext
	{
		public SourceFileSession Project;
		public ITextBuffer TextBuffer;
	}
}

internal struct UsageFlags
{
	public UsageKind Kind;
	public bool IsImplicit;
	public bool IsConst;

	public UsageFlags(AnnotatedSpan annotation)
	{
		// The low six bits of Options hold the kind, bit 64 marks const and bit 128 marks
		// implicit. Example: Options 195 (128+64+3) gives kind 3, const and implicit.
		Kind = (UsageKind)(int)(annotation.Options & 63u);
		IsImplicit = (annotation.Options & 128u) != 0u;
		IsConst = (annotation.Options & 64u) != 0u;
	}
}

internal class CreateFunctionStubAction : CreateFromUsageAction
{
    private string displayText;

    public CreateFunctionStubAction(UsageInfo info, ActionContext context, string displayText) : base(info, context)
	{
        this.displayText = displayText;
    }

	public override string ToString()
	{
		return displayText;
	}

	/// <summary>
	/// Asks the code engine for stub details about the call. It passes the expression start, the
	/// expression length (end offset minus start offset), the argument-list end and the name's
	/// offset, then shows the stub dialog. The result is true only when the dialog closes with OK.
	/// </summary>
	protected override bool ApplyEdit(SourceInsights insights, SourceCoordinates errorLoc, UsageLocation location)
	{
		var model = Context.Project.CodeEngine.GetFunctionStubInfo(Context.Project.MasterTU, Context.Project.FilePath, location.ExpressionSpanStartOffset,
						location.ExpressionSpanEndOffset - location.ExpressionSpanStartOffset, location.ArgumentsEndOffset, location.StartOffset);
	
		using (var dlg = new CreateMethodStubForm(new StubTemplateSource(model, location, Context.Project), Context.Project, location.StartOffset))
			if (dlg.ShowModal() != DialogResult.OK)
				return false;

		return true;
	}
	

	/// <summary>
	/// Feeds the stub dialog: it exposes the model's files and arguments, builds signatures through
	/// a builder seeded with the called name, and splits definitions into stub text.
	/// </summary>
	private class StubTemplateSource : ICodeExplorerData
	{
		CodeModel2 model;
		string text;
		FunctionSignatureBuilder signatureBuilder;
		SourceFileSession session;
		
		public StubTemplateSource(CodeModel2 model, UsageLocation location, SourceFileSession session)
		{
			this.text = location.Info.Name;
			this.model = model;
			this.signatureBuilder = new FunctionSignatureBuilder(this.text, session.CodeEngine.BackendObject);
			this.session = session;
		}

		public CodeModel2.SourceFile[] Nodes
		{
			get { return model.Files; }
		}

		public CodeModel2.FunctionArgument[] Entries
		{
			get { return model.Arguments; }
		}

		/// <summary>
		/// True unless the target kind carries the Member flag.
		/// </summary>
		public bool IsLoaded
		{
			get { return (model.Kind & CodeModel2.TargetKind.Member) == 0; }
		}

		public ReloadOptions Options
		{
			get
			{
				// The exact StaticMember kind is tested before the Member bit, so it gets
				// Refresh|Deferred even if it shares bits with Member.
				if (model.Kind == CodeModel2.TargetKind.StaticMember)
					return ReloadOptions.Refresh | ReloadOptions.Deferred;

				if ((model.Kind & CodeModel2.TargetKind.Member) != 0)
					return ReloadOptions.Reparse | ReloadOptions.Force;

				return ReloadOptions.Refresh | ReloadOptions.Reparse | ReloadOptions.Force;
			}
		}

		public CodeSnippet Build(ReloadOptions options, bool flag, string placement, string accessModifiers)
		{
			return signatureBuilder.BuildSignature(options, model.TypeNames, model.Arguments, true, placement, accessModifiers, null);
		}

		public KeyValuePair<string[], string[]> Split(string[] definition, string placement, string accessModifiers)
		{
			return StubTextBuilder.BuildStub(definition, this.text, placement, accessModifiers, session.ServiceObject, true);
		}
	}
}
