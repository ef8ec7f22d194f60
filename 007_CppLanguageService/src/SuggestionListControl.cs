/*
 * Draws an owner-painted list that stores no item data, only a count. On each paint it asks
 * ItemDataRequested subscribers for each visible row's image index, text, bold flag and overlay.
 * CalculatePreferredSize sets the row height, count and image list that painting, scrolling and
 * key handling rely on; until it runs, itemHeight is zero and paint, key, mouse and wheel handling
 * return early. The scroll bar's Value doubles as the index of the top visible row, so SelectItem,
 * keys and the wheel all scroll by setting it. SelectionChanged is raised after keyboard or mouse
 * selection changes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;

public class SuggestionListControl : UserControl
{
    /// <summary>
    /// Number of rows last passed to CalculatePreferredSize; item content is fetched again on every
    /// paint.
    /// </summary>
    private int itemCount;
    private const int TextMargin = 2;
    private const int RowPadding = 4;
    /// <summary>
    /// Row height in pixels, zero until CalculatePreferredSize runs.
    /// </summary>
    private int itemHeight;
    /// <summary>
    /// Absolute item index of the selection, not a row on screen; -1 means no selection, and a new
    /// control starts at 0.
    /// </summary>
    private int selectedIndex;
    private ImageList imageList;
    private ItemDataRequestHandler itemDataRequested;
    private StringFormat stringFormat;
    private Font boldFont;
    /// <summary>
    /// True draws the selected row with only an outline in SelectedBackColor and normal text; false
    /// fills it and uses SelectedTextColor.
    /// </summary>
    private bool showFocusFrame;
    private EventHandler selectionChanged;
    private IContainer components;
    private NonSelectableScrollBar scrollBar;
    /// <summary>
    /// Drawn in the first row when there are no items, and measured to size the control in that
    /// case.
    /// </summary>
    public string EmptyMessage = "(all suggestions filtered out)";
    public Color SelectedTextColor = SystemColors.HighlightText;
    public Color SelectedBackColor = SystemColors.Highlight;

    public SuggestionListControl()
    {
        InitializeComponent();
        SetStyle(ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        SetStyle(ControlStyles.EnableNotifyMessage, true);
        // The typographic format measures and draws without extra padding; centering vertically
        // places the text in the middle of each row.
        stringFormat = (StringFormat)StringFormat.GenericTypographic.Clone();
        stringFormat.LineAlignment = StringAlignment.Center;
        // When DisplayHelper.h() is true, the scroll bar width is multiplied by the Width factor
        // from DisplayHelper.m().
        if (DisplayHelper.h())
        {
            scrollBar.Width = (int)(scrollBar.Width * DisplayHelper.m().Width);
        }
    }

    /// <summary>
    /// Records layout state and returns the size that fits it. Example: textSize 200x13, 16x16
    /// images, count 30, maxVisibleItems 10 and an unscaled 17-pixel scroll bar give itemHeight
    /// max(13,16)+4 = 20 and a size of (200+2+16+17) x (10*20) = 235x200.
    /// </summary>
    public Size CalculatePreferredSize(Size textSize, int count, int maxVisibleItems, ImageList images)
    {
        if (count == 0)
        {
            // Measuring needs a Graphics from the window handle, so the handle is created if the
            // control has not been shown yet.
            if (!IsHandleCreated)
                CreateHandle();
            using (Graphics graphics = Graphics.FromHwnd(Handle))
            {
                textSize = Size.Ceiling(graphics.MeasureString(EmptyMessage, Font, new Point(0, 0), stringFormat));
            }
        }
        itemHeight = Math.Max(textSize.Height, ImageSize.Height) + 4;
        itemCount = count;
        imageList = images;
        int extraWidth = 0;
        // UpdateScrollBar then rechecks visibility against the current Height, which may still be
        // the old size; OnSizeChanged checks again once the caller applies the returned size.
        var scrollBarVisible = scrollBar.Visible = count > maxVisibleItems;
        if (scrollBarVisible)
        {
            extraWidth += scrollBar.Width;
        }
        UpdateScrollBar();
        int visibleRows = Math.Min(count, maxVisibleItems);
        // At least one row tall so the empty message still fits when count is zero.
        visibleRows = Math.Max(visibleRows, 1);
        int width = textSize.Width + TextMargin;
        return new Size(width + ImageSize.Width + extraWidth, visibleRows * itemHeight);
    }

    /// <summary>
    /// Shows the bar only when more than one full row fits and the items outnumber the rows.
    /// Example: 30 items and 10 rows give Maximum 29 and LargeChange 10, so dragging moves the top
    /// row between 0 and 20.
    /// </summary>
    private void UpdateScrollBar()
    {
        if (itemHeight == 0)
            return;
        int visibleRows = Height / itemHeight;

        if (visibleRows > 1 && itemCount > visibleRows)
        {
            scrollBar.Visible = true;
            scrollBar.Maximum = itemCount - 1;
            scrollBar.LargeChange = visibleRows;
        }
        else
        {
            scrollBar.Visible = false;
            // FirstVisibleIndex reads Value, so resetting it keeps the list drawn from the first
            // item while the bar is hidden.
            scrollBar.Value = 0;
        }
    }

    public int ItemCount
    {
        get { return itemCount; }
    }

    /// <summary>
    /// Subscribers are added and removed without a lock: a new combined delegate is stored only if
    /// the field still holds the value it was built from, and the loop retries when another thread
    /// changed it meanwhile.
    /// </summary>
    public event ItemDataRequestHandler ItemDataRequested
    {
        add
        {
            ItemDataRequestHandler expected;
            ItemDataRequestHandler current = itemDataRequested;
            do
            {
                expected = current;
                ItemDataRequestHandler combined = (ItemDataRequestHandler)System.Delegate.Combine(expected, value);
                current = System.Threading.Interlocked.CompareExchange(ref itemDataRequested, combined, expected);
            }
            while ((object)current != (object)expected);
        }
        remove
        {
            ItemDataRequestHandler expected;
            ItemDataRequestHandler current = itemDataRequested;
            do
            {
                expected = current;
                ItemDataRequestHandler combined = (ItemDataRequestHandler)System.Delegate.Remove(expected, value);
                current = System.Threading.Interlocked.CompareExchange(ref itemDataRequested, combined, expected);
            }
            while ((object)current != (object)expected);
        }
    }

    /// <summary>
    /// The scroll bar position is the item index drawn in row 0.
    /// </summary>
    private int FirstVisibleIndex
    {
        get { return scrollBar.Value; }
    }

    /// <summary>
    /// Built lazily from the current Font and cached; the Font setter clears the cache so the next
    /// read rebuilds it.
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

    public override Font Font
    {
        get
        {
            return base.Font;
        }

        set
        {
            base.Font = value;
            boldFont = null;
        }
    }

    /// <summary>
    /// 16x16 without an image list, otherwise the list's size, scaled by DisplayHelper.m() when
    /// DisplayHelper.h() is true. Example: 16x16 with factors 1.5 gives 24x24.
    /// </summary>
    private Size ImageSize
    {
        get
        {
            if (imageList == null)
                return new Size(16, 16);

            if (!DisplayHelper.h())
                return imageList.ImageSize;
            SizeF sizeF = DisplayHelper.m();
            return Size.Round(new SizeF(imageList.ImageSize.Width * sizeF.Width, imageList.ImageSize.Height * sizeF.Height));
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (itemHeight <= 0)
            return;

        // With no items, only EmptyMessage is painted, in the first row's rectangle.
        if (itemCount == 0)
        {
            Rectangle rc = Rectangle.FromLTRB(TextMargin, 0, Width, itemHeight);
            using (SolidBrush br = new SolidBrush(ForeColor))
            {
                e.Graphics.DrawString(EmptyMessage, Font, br, rc, stringFormat);
            }
            return;
        }

        Size size = ImageSize;
        bool flag = DisplayHelper.h();

        using (SolidBrush sb = new SolidBrush(SelectedTextColor))
        using (SolidBrush br2 = new SolidBrush(ForeColor))
        for (int rows = (Height + itemHeight - 1) / itemHeight, row = 0; row < rows; row++)
        {
            Rectangle rc;
            Brush drawBrush;
            // An exception in one row is swallowed by the empty catch, so that row is skipped and
            // painting goes on with the next.
            try
            {
                string text = null;
                int index = -1;
                bool isBold = false;
                Image overlay = null;
                // Rows past the last item get no callback, so text stays null and index stays -1,
                // and no image is drawn.
                if (itemDataRequested != null && FirstVisibleIndex + row < itemCount)
                    itemDataRequested(FirstVisibleIndex + row, ref index, ref text, ref isBold, ref overlay);
                if (index >= 0 && index < imageList.Images.Count)
                {
                    // With scaling on, the image is stretched to the scaled ImageSize; otherwise
                    // the image list draws it at its own size.
                    if (flag)
                    {
                        e.Graphics.DrawImage(imageList.Images[index], new Rectangle(0, row * itemHeight, size.Width, size.Height));
                    }
                    else
                        imageList.Draw(e.Graphics, 0, row * itemHeight, index);

                    if (overlay != null)
                    {
                        // The overlay is aligned to the bottom-left corner of the item image.
                        e.Graphics.DrawImage(overlay, new Point(0, row * itemHeight + size.Height - overlay.Height));
                    }    
                }
                // The text rectangle stops one pixel short of the right edge, and also short of
                // the scroll bar when the bar is shown.
                int num = Width - 1;
                if (scrollBar.Visible)
                {
                    num -= scrollBar.Width;
                }
                rc = Rectangle.FromLTRB(size.Width + TextMargin, row * itemHeight, num, (row + 1) * itemHeight);
                drawBrush = br2;
                // Compares absolute indexes, so the highlight moves with scrolling and is not
                // drawn while the selection is off screen.
                if (FirstVisibleIndex + row == selectedIndex)
                {
                    if (showFocusFrame)
                    {
                        using (Pen pen = new Pen(SelectedBackColor))
                        {
                            e.Graphics.DrawRectangle(pen, rc);
                        }
                    }
                    else
                    {
                        using (SolidBrush brush = new SolidBrush(SelectedBackColor))
                        {
                            e.Graphics.FillRectangle(brush, rc);
                        }
                    
                        drawBrush = sb;
                    }
                }

                e.Graphics.DrawString(text, isBold ? BoldFont : Font, drawBrush, rc, stringFormat);
            }
            catch
            {
            }
        }
    }

    public bool ShowFocusFrame
    {
        get { return showFocusFrame; }
    }

    /// <summary>
    /// An index past the end becomes the last item, so with no items any index becomes -1 and
    /// clears the selection without scrolling. A selection above the view becomes the top row; one
    /// below it scrolls to min(index, itemCount - visibleRows). Example: 30 items and 10 rows,
    /// selecting 15 sets the top to 15, and selecting 25 sets it to 20, leaving the selection in
    /// row 5.
    /// </summary>
    public void SelectItem(int index, bool focusFrameOnly = false)
    {
        if (index >= itemCount)
            index = itemCount - 1;
        selectedIndex = index;
        showFocusFrame = focusFrameOnly;

        if (index == -1)
        {
            Invalidate();
            if (selectionChanged != null)
                selectionChanged(this, EventArgs.Empty);
            return;
        }
            
        int visibleRows = Height / itemHeight;
        if (selectedIndex < FirstVisibleIndex)
            scrollBar.Value = selectedIndex;
        else if (selectedIndex >= FirstVisibleIndex + visibleRows)
        {
            int num = Math.Min(index, itemCount - visibleRows);
            if (num < 0)
                num = 0;
            scrollBar.Value = num;
        }
        Invalidate();
        if (selectionChanged != null)
            selectionChanged(this, EventArgs.Empty);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (itemHeight == 0)
            return;
        int visibleRows = Height / itemHeight;
        switch (e.KeyCode)
        {
            case Keys.Down:
                // On the bottom visible row, the view scrolls one row first so the next item is
                // already inside the view and SelectItem does not scroll again. At the last item
                // SelectItem clamps the index back.
                if (selectedIndex >= FirstVisibleIndex + visibleRows - 1 && selectedIndex < itemCount - 1)
                    scrollBar.Value++;
                SelectItem(selectedIndex + 1);
                break;
            case Keys.Up:
                SelectItem(Math.Max(0, selectedIndex - 1));
                break;
            case Keys.PageDown:
                // The first PageDown moves the selection to the bottom visible row. After that it
                // moves a page and puts the new selection in the bottom row: with top 0, 10 rows
                // and selection 9, SelectItem(19) sets the top to 19, and the next line sets it to
                // 19-10+1 = 10.
                if (selectedIndex < FirstVisibleIndex + visibleRows - 1)
                    SelectItem(FirstVisibleIndex + visibleRows - 1);
                else
                {
                    SelectItem(selectedIndex + visibleRows);
                    scrollBar.Value = Math.Max(0, selectedIndex - visibleRows + 1);
                }
                    
                break;
            case Keys.PageUp:
                // Mirrors PageDown: first to the top visible row, then a page up, stopping at 0.
                if (selectedIndex > FirstVisibleIndex)
                    SelectItem(FirstVisibleIndex);
                else
                    SelectItem(Math.Max(0, selectedIndex - visibleRows));
                break;
            case Keys.Home:
                SelectItem(0);
                break;
            case Keys.End:
                SelectItem(itemCount - 1);
                break;
        }
    }

    /// <summary>
    /// Maps the click's Y to an item through the top index; clicks below the last item are ignored.
    /// A click always switches to the filled highlight and never scrolls.
    /// </summary>
    private void SuggestionListControl_MouseDown(object sender, MouseEventArgs e)
    {
        if (itemHeight == 0)
            return;
        int index = FirstVisibleIndex + e.Y / itemHeight;
        if (index < 0 || index >= itemCount)
            return;
        selectedIndex = index;
        showFocusFrame = false;
        Invalidate();
        if (selectionChanged != null)
            selectionChanged(this, EventArgs.Empty);
    }

    /// <summary>
    /// The number of visible rows depends on Height, so the scroll bar is recomputed on every
    /// resize.
    /// </summary>
    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        UpdateScrollBar();
        Invalidate();
    }

    private void scrollBar_Scroll(object sender, ScrollEventArgs e)
    {
        Invalidate();
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        if (itemHeight == 0)
            return;
        // Each 40 wheel units scroll one row, so a 120-unit notch moves 3. The limit counts only
        // fully visible rows: 30 items, Height 205 and itemHeight 20 give an upper bound of 20.
        int num = FirstVisibleIndex - e.Delta / 40;
        int rows = Height / itemHeight;
        var num2 = Math.Max(0, ItemCount - rows);
        if (num < 0)
            num = 0;
        else if (num >= num2)
            num = num2;
        scrollBar.Value = num;
        Invalidate();
    }

    public int SelectedIndex
    {
        get { return selectedIndex; }
    }

    public event EventHandler SelectionChanged
    {
        add
        {
            EventHandler expected;
            EventHandler current = selectionChanged;
            do
            {
                expected = current;
                EventHandler combined = (EventHandler)System.Delegate.Combine(expected, value);
                current = System.Threading.Interlocked.CompareExchange(ref selectionChanged, combined, expected);
            }
            while ((object)current != (object)expected);
        }
        remove
        {
            EventHandler expected;
            EventHandler current = selectionChanged;
            do
            {
                expected = current;
                EventHandler combined = (EventHandler)System.Delegate.Remove(expected, value);
                current = System.Threading.Interlocked.CompareExchange(ref selectionChanged, combined, expected);
            }
            while ((object)current != (object)expected);
        }
    }

    /// <summary>
    /// Pixel offset of the selected row from the control's top, or 0 with no selection or a
    /// selection scrolled above the view. Example: selection 14, top row 10 and itemHeight 20 give
    /// 80.
    /// </summary>
    public int SelectedItemTop()
    {
        if (selectedIndex == -1 || selectedIndex < FirstVisibleIndex)
            return 0;
        return (selectedIndex - FirstVisibleIndex) * itemHeight;
    }

    /// <summary>
    /// Reading Handle creates the scroll bar's window if it does not exist yet.
    /// </summary>
    public IntPtr ScrollBarHandle
    {
        get { return scrollBar.Handle; }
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
        scrollBar = new NonSelectableScrollBar();
        SuspendLayout();
        scrollBar.Dock = DockStyle.Right;
        scrollBar.Location = new Point(133, 0);
        scrollBar.Name = "vScrollBar1";
        scrollBar.Size = new Size(17, 150);
        scrollBar.TabIndex = 0;
        scrollBar.Scroll += new ScrollEventHandler(scrollBar_Scroll);
        AutoScaleDimensions = new SizeF(6f, 13f);
        AutoScaleMode = AutoScaleMode.Font;
        Controls.Add(scrollBar);
        Name = "SuggestionListControl";
        MouseDown += new MouseEventHandler(SuggestionListControl_MouseDown);
        ResumeLayout (false);
    }

    /// <summary>
    /// Called once per visible row with the absolute item index. The handler fills in the image
    /// index, where a value out of the image list's range means no image, and the text, bold flag
    /// and overlay. They start as -1, null, false and null.
    /// </summary>
    public delegate void ItemDataRequestHandler(int index, ref int imageIndex, ref string text, ref bool bold, ref Image overlay);
}
