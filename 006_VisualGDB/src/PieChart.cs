/*
 * Draws a pie chart with a colored legend inside a Windows Forms control. Callers register slices
 * with AddSlice, which returns the index later passed to SetSliceValue. Changes to slices, values
 * or legend placement invalidate the control, so OnPaint redraws from the shared slice list.
 * OnPaint sums the values, builds percentage labels, sizes the pie to fit beside the legend,
 * passes colors and values to the static DrawPie, then draws a swatch and label for each slice.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;

public class PieChart :UserControl
{
    public enum LegendSide
    {
        Top     ,
        Left     ,
        Right      ,
        Bottom,
    }
    /// <summary>
    /// Defaults to Top, the first enum member, until LegendPlacement is set.
    /// </summary>
    private LegendSide placement;
    private System.ComponentModel.IContainer components;

    public PieChart()
    {
        // This call is required by the Windows.Forms Designer.
        InitializeComponent();

        // Add any initialization after the InitializeComponent() call.
        SetStyle(ControlStyles.UserPaint |
              ControlStyles.AllPaintingInWmPaint |
              ControlStyles.OptimizedDoubleBuffer, true);
    }

    private class PieSlice
    {
        public string Label;
        public Color Fill;
        public double Value;
    }
    private List<PieSlice> slices = new List<PieSlice>();

    /// <summary>
    /// New slices start at value 0, so they take no pie area and show 0.0% until SetSliceValue is
    /// called; the returned index is the slice's position in the list.
    /// </summary>
    public int AddSlice(string label, Color color)
    {
        slices.Add(new PieSlice { Label = label, Fill = color, Value = 0 });
        this.Invalidate();
        return slices.Count - 1;
    }


    /// <summary>
    /// An index not returned by AddSlice makes the list indexer throw.
    /// </summary>
    public void SetSliceValue(int index, double value)
    {
        slices[index].Value = value;
        this.Invalidate();
    }

    /// <summary>
    /// Nothing assigns this field after initialization, so labels always carry the percentage text.
    /// </summary>
    readonly  bool showPercentages = true;
    public LegendSide LegendPlacement
    {
        get
        {
            return placement;
        }
        set
        {
            placement = value;
            this.Invalidate();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;

        base.OnPaint(e);

        // Calculate the sum of all values in the chart
        double total = 0;
        foreach (PieSlice slice in this.slices)
        {
            total += slice.Value;
        }
        // With all values zero, dividing by 1 makes every percentage 0.0% instead of NaN.
        if (total == 0) total = 1; //Avoid 0 errors
        
        // First, find all text labels and their widths
        string[] labels = new string[slices.Count];
        int maxLabelWidth = 0;
        for (int i = 0; i < labels.Length; i++)
        {
            //Calcuate label, if needed. Else just take the text
            if (showPercentages) labels[i] = slices[i].Label + String.Format(" ({0:f1}%)", 100 * slices[i].Value / total);
            else labels[i] = slices[i].Label;
            //measure the text and update if it's wider than previous
            SizeF size = e.Graphics.MeasureString(labels[i], this.Font);
            maxLabelWidth = Math.Max(maxLabelWidth, (int)size.Width + 1);
        }

        // Width is the widest label plus a square swatch and its gap (1.5 font heights) plus a
        // 10-pixel margin; each legend row is 1.5 font heights tall.
        int legendWidth = (int)(maxLabelWidth + this.Font.Height * 1.5 + 10);
        int legendHeight = (int)(this.Font.Height * slices.Count * 1.5);
        int pieSize;
        // Top and Bottom take the legend height from the available height, while Left and Right
        // take the legend width from the available width, each with a 10-pixel margin. For
        // example, Right with a 300x200 control, a 12-pixel font and an 80-pixel widest label
        // gives legendWidth 108 and pieSize min(182, 190) = 182.
        switch (this.placement)
        {
            case LegendSide.Top:
            case LegendSide.Bottom:
                pieSize = Math.Min(this.Width - 10, this.Height - legendHeight - 10);
                break;
            default:
                pieSize = Math.Min(this.Width - legendWidth - 10, this.Height - 10);
                break;
        }

        // Color and value arrays
        Color[] colors = new Color[slices.Count];
        double[] values = new double[slices.Count];
        for (int i = 0; i < this.slices.Count; i++)
        {
            colors[i] = this.slices[i].Fill;
            values[i] = this.slices[i].Value;
        }

        // Returning here also skips the legend, so a control too small for the pie shows only its
        // background.
        if (pieSize <= 0) return; //No room to draw the chart
        
        // Create a rectangle appropriate for this drawing type
        switch (this.placement) {
            case LegendSide.Top:
                // Adding legendHeight moves the pie down by half the legend height, centering it
                // in the space below the legend.
                DrawPie(e.Graphics, new Rectangle((this.Width - pieSize) / 2, (this.Height + legendHeight - pieSize) / 2, pieSize, pieSize), colors, values);
                break;
            case LegendSide.Left:
                DrawPie(e.Graphics, new Rectangle((this.Width - legendWidth - pieSize) / 2 + legendWidth, (this.Height - pieSize) / 2, pieSize, pieSize), colors, values);
                break;
            case LegendSide.Right:
                // In the example above this gives x = (300 - 108 - 182) / 2 = 5 and y = 9.
                DrawPie(e.Graphics, new Rectangle((this.Width - legendWidth - pieSize) / 2, (this.Height - pieSize) / 2, pieSize, pieSize), colors, values);
                break;
            case LegendSide.Bottom:
                DrawPie(e.Graphics, new Rectangle((this.Width - pieSize) / 2, (this.Height - legendHeight - pieSize) / 2, pieSize, pieSize), colors, values);
                break;
        }

        //Create rectangle to start labels at
        {
            int legendX, legendY;
            switch (this.placement)
            {
                case LegendSide.Top:
                    legendX = (this.Width - legendWidth) / 2;
                    legendY = 5;
                    break;
                case LegendSide.Left:
                    legendX = 5; 
                    legendY = (this.Height - legendHeight) / 2;
                    break;
                case LegendSide.Right:
                    // This is 5 pixels less than legendWidth, leaving a 5-pixel margin at the
                    // right edge.
                    legendX = this.Width - (int)(maxLabelWidth + this.Font.Height * 1.5 + 5);
                    legendY = (this.Height - legendHeight) / 2;
                    break;
                case LegendSide.Bottom:
                    legendX = (this.Width - legendWidth) / 2;
                    legendY = this.Height - legendHeight;
                    break;
                default:
                    return;
            }

            
            Pen pen = Pens.Black;
            //Go over all the labels
            for (int i = 0; i < slices.Count; i++)
            {

                //Draw label and lines around it
                e.Graphics.FillRectangle(new SolidBrush(slices[i].Fill), legendX, legendY, this.Font.Height, this.Font.Height);
                e.Graphics.DrawRectangle(pen, legendX, legendY, this.Font.Height, this.Font.Height);
                e.Graphics.DrawString(labels[i],this.Font, Brushes.Black, legendX + this.Font.Height * 1.5f, legendY);

                //Increase the y value to ensure no overlap
                legendY += (int)(this.Font.Height * 1.5);
            }
        }
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // Every layout size comes from the current width and height, so a resize needs a full
        // repaint.
        Invalidate();
    }


    /// <summary>
    /// Works independently of the control's slice list. Slices start at 0 degrees, the positive x
    /// axis, and sweep clockwise in proportion to their values. Colors are reused cyclically when
    /// there are fewer colors than values.
    /// </summary>
    public static void DrawPie(Graphics graphics, Rectangle bounds, Color[] colors, double[] values)
    {
        double total = 0;
        foreach (double value in values)
        {
            total += value;
        }
        if (total == 0) total = 1;  //avoid divide by zero erros

        Pen outline = new Pen(Color.Black, 2);
        float startAngle = 0;
        for (int i = 0; i < values.Length; i++) {
            float sweepAngle = (float)(values[i] * 360 / total);
            float endAngle = startAngle + sweepAngle;
            graphics.FillPie(new SolidBrush(colors[i % colors.Length]), bounds, startAngle, sweepAngle);

            startAngle = endAngle;
        }
        // Drawn after all fills so the outline sits on top of the slice edges.
        graphics.DrawEllipse(outline, bounds);//Outline the pie chart
    }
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
    /// Creates the container that Dispose releases.
    /// </summary>
    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        this.AutoScaleMode = AutoScaleMode.Font;
    }
}
