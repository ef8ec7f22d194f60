/*
 * Groups annotation records that share a row into one horizontal visual. The row's height is the
 * tallest record's InitialHeight and its location is the first record's location.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ZalmeZa;
using VisualGDB.Backend.Annotations.Public;
using VisualGDB.WPF;

internal class AnnotationRow : AnnotationBase, IAnnotationRow
{
    private readonly CodeAnnotationRecord[] records;
    private readonly SourceCoordinates location;
    private readonly double height;

    public SourceCoordinates Location
    {
        get { return location; }
    }

    public double Height
    {
        get { return height; }
    }

    public AnnotationRow(IEnumerable<CodeAnnotationRecord> records)
    {
        this.records = records.ToArray();
        foreach (CodeAnnotationRecord record in this.records)
            height = Math.Max(Height, record.Annotation.InitialHeight);

        // Needs at least one record, because First() throws on an empty sequence.
        location = this.records.First().Location;
    }

    public FrameworkElement CreateVisual()
    {
        StackPanel panel = new StackPanel { Orientation = Orientation.Horizontal };
        bool first = true;
        foreach (CodeAnnotationRecord record in records)
        {
            // Spacers go only between annotations, so three records give A, spacer, B, spacer, C.
            if (!first)
                panel.Children.Add(new CodeAnnotationSpacer());

            panel.Children.Add((UIElement)record.Annotation.CreateInstance());
            first = false;
        }
        return panel;
    }

    public void DisposeVisual(UIElement visual)
    {
        // Only children that implement IDisposable are disposed, and a visual that is not a Panel
        // is left alone.
        Panel panel = visual as Panel;
        if (panel != null)
        {
            foreach (IDisposable child in panel.Children.OfType<IDisposable>())
                child.Dispose();
        }
    }
}
