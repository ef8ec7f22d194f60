using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;

/// <summary>
/// TreeDataGridViewCell for drawing the node.
/// The DataGridViewCell class paints a content of a cell.Therefore we are overriding Paint
/// method to show our custom image in the cell and draw a line up and down form a current
/// treeButton. The line depends on the nesting level of the node, desire of the user( treeButton
/// could be removed from the whole column)
/// </summary>
public class TreeDataGridViewCell : DataGridViewTextBoxCell
{
    /// <summary>
    /// size of the expand/collapse glyph, which in this case is rectangle with "+" or "-"
    /// inside
    /// </summary>
    protected static Size ExpandGlyphSize = new Size(9, 9);

    /// <summary>
    /// padding of the cell's contents
    /// </summary>
    protected const int LeftPadding = 6;

    /// <summary>
    /// ident size of the treeview
    /// </summary>
    protected const int IndentWidth = 19;

    /// <summary>
    /// default color of the Tree lines
    /// </summary>
    protected static Color LineColor = Color.FromArgb(109, 109, 109);

    /// <summary>
    /// thickness of the tree lines
    /// </summary>
    protected const float LineWidth = 1.0f;

    /// <summary>
    /// the dash style of the tree Line
    /// </summary>
    protected const DashStyle LineDashStyle = DashStyle.Dot;

    /// <summary>
    /// the distance between tree buttons and the nested image
    /// </summary>
    protected const int GapWidth = 3;

    /// <summary>
    /// space reserved for the tree button
    /// </summary>
    protected static Size GlyphSize = new Size(16, 16);

    /// <summary>
    /// Size of image placed next to the tree treeButton
    /// </summary>
    protected static Size ImageSize = new Size(16, 16);

    /// <summary>
    /// used to draw the expanded tree treeButton
    /// </summary>
    internal VisualStyleRenderer OpenedGlyphRenderer;

    /// <summary>
    /// used to draw the collapsed tree treeButton
    /// </summary>
    internal VisualStyleRenderer ClosedGlyphRenderer;

    /// <summary>
    /// ident property, that allows to whether draw dash line through whole cell or only near
    /// </summary>
    public bool ShowConnectorLines
    {
        get
        {
            // Throws InvalidCastException unless the owning column is a TreeColumn.
            return ((TreeColumn)this.OwningColumn).ShowLines;
        }
    }

    /// <summary>
    /// flag to allow if tree button is visible for this column
    /// </summary>
    public bool ShowGlyph
    {
        get
        {
            return ((TreeColumn)this.OwningColumn).ShowPlusMinus;
        }
    }

    /// <summary>
    /// Default constructor. Initialize renderers
    /// </summary>
    public TreeDataGridViewCell()
    {
        // Renderers stay null when visual styles are off, so no expand glyph is drawn then.
        if (VisualStyleRenderer.IsSupported)
        {
            OpenedGlyphRenderer = new VisualStyleRenderer(VisualStyleElement.TreeView.Glyph.Opened);
            ClosedGlyphRenderer = new VisualStyleRenderer(VisualStyleElement.TreeView.Glyph.Closed);
        }
    }

    /// <summary>
    /// The Paint method paints the content of the cell. It depends on the DataGridViewPaintParts
    /// to paint a part of the cell . Here we are changing padding of the cell, since we need to draw tree button and
    /// line between them. 
    /// Also This the most "dirty" method here, since
    /// tree buttons plus lines is "complex" image and require lots of computations.
    ///
    /// At first is filling the cell with object's bacground color, then inherited method the
    /// formatted value of the cell using the specified graphics.
    /// </summary>
    /// <param name="graphics">The Graphics to which to paint.</param>
    /// <param name="clipBounds">
    /// A Rectangle that represents the area of
    /// the System.Windows.Forms.DataGridView that needs to be repainted.
    /// </param>
    /// <param name="cellBounds">
    /// A Rectangle that contains the bounds of the cell
    /// being painted.
    /// </param>
    /// <param name="rowIndex">
    /// The row index of the cell being painted.
    /// </param>
    /// <param name="cellState">
    /// A bitwise combination of the
    /// System.Windows.Forms.DataGridViewElementStates values that specifies the
    /// state of the cell.
    /// </param>
    /// <param name="value">
    /// The data of the System.Windows.Forms.DataGridViewCell to paint.
    /// </param>
    /// <param name="formattedValue">
    /// The formatted data of the System.Windows.Forms.DataGridViewCell
    /// to paint.
    /// </param>
    /// <param name="errorText">
    /// An error message that is associated with the cell.
    /// </param>
    /// <param name="cellStyle">
    /// A System.Windows.Forms.DataGridViewCellStyle that
    /// contains style information about the cell.
    /// </param>
    /// <param name="advancedBorderStyle">
    /// A System.Windows.Forms.DataGridViewAdvancedBorderStyle
    /// that contains border style information about the cell.
    /// </param>
    /// <param name="paintParts">
    /// A bitwise combination of the
    /// System.Windows.Forms.DataGridViewPaintParts values that specifies the
    /// parts of the cell to paint.
    /// </param>
    protected override void Paint(System.Drawing.Graphics graphics, System.Drawing.Rectangle clipBounds,
        System.Drawing.Rectangle cellBounds, int rowIndex, DataGridViewElementStates cellState,
        object value, object formattedValue, string errorText,
        DataGridViewCellStyle cellStyle,
        DataGridViewAdvancedBorderStyle advancedBorderStyle,
        DataGridViewPaintParts paintParts)
    {
        // Every exception during painting is swallowed, so a failing row draws partly or not at
        // all instead of breaking the grid.
        try
        {
            // havn't add right treeValue
            if (!(value is GridNode.TreeNodeInfo))
            {
                // Cells whose value is not a TreeNodeInfo draw nothing, not even background.
                return;
            }

            GridNode.TreeNodeInfo indentVal = (GridNode.TreeNodeInfo)value;

            // Text starts past the padding, glyph slot, gap and one indent per level, e.g. level 2
            // gives 6 + 16 + 3 + 19*2 = 63 pixels.
            int imageOffset = LeftPadding + GlyphSize.Width + GapWidth + TreeDataGridViewCell.IndentWidth * (indentVal.Level);

            Image img = null;
            if (indentVal.ImageIndex != -1)
            {
                TreeColumn treeButtonColumn = this.OwningColumn as TreeColumn;
                // An out-of-range or missing image index just leaves the row without an image.
                if (treeButtonColumn != null && treeButtonColumn.ImageList != null && indentVal.ImageIndex < treeButtonColumn.ImageList.Images.Count)
                {
                    img = treeButtonColumn.ImageList.Images[indentVal.ImageIndex];
                }
            }

            if (img != null)
            {
                // Reserving the image width keeps the text to the right of the nested image.
                imageOffset += ImageSize.Width;
            }

            // this region is painted also in base
            Style.Padding = new System.Windows.Forms.Padding(imageOffset, 0, 0, 0);

            // Empty values make the base paint only background and borders; the text is drawn
            // below at imageOffset.
            base.Paint(graphics, clipBounds, cellBounds, rowIndex, cellState, "", "", errorText,
                cellStyle, advancedBorderStyle, paintParts);


            // draw the text within the cell
            using (SolidBrush cellForeBrush = new SolidBrush(cellStyle.ForeColor))
            {
                float heightDest = cellBounds.Height;
                SizeF sizeContent = graphics.MeasureString((formattedValue == null) ? null : formattedValue.ToString(), cellStyle.Font);
                // Vertically centres the text; clamped to 0 when the text is taller than the cell.
                int shiftPos = (int)(heightDest - sizeContent.Height) / 2;
                if (shiftPos < 0)
                {
                    shiftPos = 0;
                }

                // Falls back to plain DrawString when there is no html control or its Draw does
                // not return true.
                if (indentVal.htmlControl?.Draw(graphics, formattedValue as string, cellStyle.Font, cellForeBrush, cellBounds, imageOffset, (cellState & DataGridViewElementStates.Selected) != 0) != true)
                {
                    graphics.DrawString(formattedValue as string, cellStyle.Font,
                        new SolidBrush(cellStyle.ForeColor), new System.Drawing.Point(cellBounds.X + imageOffset, cellBounds.Y + shiftPos));
                }
            }

            Rectangle adjustmentRect = cellBounds;
            adjustmentRect.Width = imageOffset;

            // recalculate mid of y
            int middleImages = cellBounds.Top + (int)Math.Round((float)(cellBounds.Height / 2.0f));

            if (this.ShowConnectorLines)
            {
                // No connector lines at all are drawn when the html control marks this as the last
                // row.
                if (indentVal.htmlControl?.IsLastRow != true)
                {
                    Color gridLineColor = TreeDataGridViewCell.LineColor;
                    if (this.OwningColumn != null && this.OwningColumn.DataGridView != null &&
                        !this.OwningColumn.DataGridView.Enabled)
                    {
                        // dims the cell if whole row is marked as disabled
                        gridLineColor = this.OwningColumn.DataGridView.GridColor;
                    }

                    Rectangle lineRectangle = adjustmentRect;
                    // The connector x sits half a glyph slot into the current level: 6 + 8 +
                    // 19*level.
                    lineRectangle.X = cellBounds.X + TreeDataGridViewCell.LeftPadding + (int)Math.Floor((float)(GlyphSize.Height / 2.0f)) + IndentWidth * (indentVal.Level);
                    // prepare horizontal line
                    lineRectangle.Width = imageOffset - lineRectangle.X + cellBounds.X;
                    if (img != null)
                    {
                        // With an image the horizontal line stops at the image centre instead of
                        // its right edge.
                        lineRectangle.Width -= (int)Math.Floor((float)(ImageSize.Width / 2.0f));
                    }
                    using (Pen linePen = new Pen(gridLineColor, LineWidth))
                    {
                        // set dashness of the line
                        linePen.DashStyle = LineDashStyle;
                        // Draw our tree horizontal line

                        graphics.DrawLine(linePen, lineRectangle.Left, middleImages, lineRectangle.Right, middleImages);

                        #region vert
                        // Draw our tree top vertical line.
                        // Here we depends on the value of the ownerData, to detarmint weather it
                        // is the last or first row.
                        // The first condition caused by user's desire to have more then one tree
                        // nestin in one DataGridView
                        if ((!indentVal.lastValueInRow && !indentVal.firstValueInRow) ||
                            (indentVal.lastValueInRow && !indentVal.firstValueInRow && indentVal.Level != 0))
                        {
                            graphics.DrawLine(linePen, lineRectangle.Left, middleImages, lineRectangle.Left, lineRectangle.Bottom);
                            graphics.DrawLine(linePen, lineRectangle.Left, middleImages, lineRectangle.Left, lineRectangle.Top);
                        }
                        // Draw our tree top vertical line and half-down for the end row, in case
                        // we need tree nest
                        else if (indentVal.lastValueInRow && !indentVal.firstValueInRow && indentVal.Level == 0)
                        {
                            graphics.DrawLine(linePen, lineRectangle.Left, middleImages, lineRectangle.Left, lineRectangle.Bottom);
                        }
                        // Draw our tree half-top vertical line.
                        else if ((!indentVal.lastValueInRow && indentVal.firstValueInRow) ||
                            (indentVal.lastValueInRow && indentVal.firstValueInRow && indentVal.Level != 0))
                        {
                            graphics.DrawLine(linePen, lineRectangle.Left, middleImages, lineRectangle.Left, lineRectangle.Top);
                        }
                        // Draw our tree middle vertical line. Mess up with conditions!!!! Otherwise the
                        // line will appear where is not meant to be...

                        for (int i = 0; i < 63; i++)
                        {
                            if ((indentVal.MaskLongLine & ((long)(1) << i)) != 0)
                            {
                                // 8 is half the 16-pixel glyph slot, matching the connector x used
                                // above.
                                lineRectangle.X = cellBounds.X + LeftPadding + 8 + TreeDataGridViewCell.IndentWidth * i;
                                graphics.DrawLine(linePen, lineRectangle.Left, lineRectangle.Top, lineRectangle.Left, lineRectangle.Bottom);
                            }
                        }
                        // Extra levels beyond the bit mask are listed here and drawn the same way.
                        if (indentVal.AdvancedMaskLongLine != null)
                        {
                            foreach (int level in indentVal.AdvancedMaskLongLine)
                            {
                                lineRectangle.X = cellBounds.X + LeftPadding + 8 + TreeDataGridViewCell.IndentWidth * level;
                                graphics.DrawLine(linePen, lineRectangle.Left, lineRectangle.Top, lineRectangle.Left, lineRectangle.Bottom);
                            }
                        }

                        // calculate the horizontal line to draw to nest image
                        if (indentVal.ExistsChild && !indentVal.IsExpanded)
                        {
                            // x = image centre; without an image it shifts right by one image
                            // width.
                            lineRectangle.X = cellBounds.X + imageOffset - (int)Math.Floor((float)(TreeDataGridViewCell.ImageSize.Width / 2.0f));
                            if (img == null)
                            {
                                lineRectangle.X += TreeDataGridViewCell.ImageSize.Width;
                            }
                            // Fill values
                            lineRectangle.Width = imageOffset - lineRectangle.X + cellBounds.X;

                            // horizontal line from
                            // "Vertical line nestin inside line. |
                            //                                    | --->Image.Width/2
                            //                                    |

                            graphics.DrawLine(linePen, lineRectangle.Left, middleImages +
                                (int)Math.Floor((float)(TreeDataGridViewCell.ImageSize.Height / 2.0f)), lineRectangle.Left,
                                lineRectangle.Bottom);
                        }
                        #endregion
                    }
                }
            }
            #region nestImage
            if (img != null)
            {
                Rectangle ndRect = adjustmentRect;
                // The image starts right after the glyph slot and gap of this level, so it matches
                // the text offset.
                ndRect.X = cellBounds.X + LeftPadding + IndentWidth * (indentVal.Level) + GlyphSize.Width + GapWidth;
                ndRect.Y = middleImages - (int)Math.Floor((float)(ImageSize.Height / 2.0f));
                ndRect.Size = ImageSize;
                if (this.OwningColumn != null && this.OwningColumn.DataGridView != null &&
                    this.OwningColumn.DataGridView.Enabled)
                {
                    graphics.DrawImage(img, ndRect);
                }
                else
                {
                    // In a disabled grid the image is drawn greyed against the cell background.
                    ControlPaint.DrawImageDisabled(graphics, img, ndRect.X, ndRect.Y,
                        InheritedStyle.BackColor);
                }
            }
            #endregion
            #region TreeButton
            // draw drill button
            if (indentVal.ExistsChild && this.ShowGlyph)
            {
                Rectangle nestRect = adjustmentRect;
                // The 9-pixel glyph is placed 4 pixels into the level, so its centre is close to
                // the connector line at 8.
                nestRect.X = cellBounds.X + LeftPadding + IndentWidth * (indentVal.Level) + (int)Math.Floor((float)(ExpandGlyphSize.Width / 2.0f));
                nestRect.Y = middleImages - (int)Math.Floor((float)(ExpandGlyphSize.Height / 2.0f));
                nestRect.Size = ExpandGlyphSize;
                // Draw the n+ or n- image
                if (ClosedGlyphRenderer != null && OpenedGlyphRenderer != null)// only for cells, that built like treebutton, they not inherits base properties
                {
                    // A collapsed node draws with OpenedGlyphRenderer and an expanded one with
                    // ClosedGlyphRenderer.
                    if (!indentVal.IsExpanded)
                    {
                        this.OpenedGlyphRenderer.DrawBackground(graphics, nestRect);
                    }
                    else
                    {
                        this.ClosedGlyphRenderer.DrawBackground(graphics, nestRect);
                    }

                }
            }
            #endregion
        }
        catch (System.Exception)
        {

        }
    }
}
