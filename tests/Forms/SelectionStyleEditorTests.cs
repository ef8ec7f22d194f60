/*
 * Checks that SelectionStyleEditor's Style gives back the fill, outline and text colours it was
 * given. Parts given as null come back as null. Once it is given null or a style with no parts,
 * Style reports no fill.
 */
using System.Drawing;
using Xunit;

namespace Core.Tests.Forms
{
    public class SelectionStyleEditorTests
    {
        /// <summary>
        /// Takes the colour from a Pen or a SolidBrush part and gives null for anything else, null
        /// included.
        /// </summary>
        static Color? ColorOf(object part) => part is Pen pen ? pen.Color : (part as SolidBrush)?.Color;

        [Fact]
        public void StyleComesBackWithItsColoursAndMissingPartsStayMissing()
        {
            using (var editor = new SelectionStyleEditor())
            {
                editor.Style = new HighlightStyle(new SolidBrush(Color.Red), new Pen(Color.Green), new SolidBrush(Color.Blue));
                HighlightStyle style = editor.Style;
                Assert.Equal(Color.Red, ColorOf(style.Fill));
                Assert.Equal(Color.Green, ColorOf(style.Outline));
                Assert.Equal(Color.Blue, ColorOf(style.Text));

                editor.Style = new HighlightStyle(new SolidBrush(Color.Yellow), null, null);
                style = editor.Style;
                Assert.Equal(Color.Yellow, ColorOf(style.Fill));
                Assert.Null(style.Outline);
                Assert.Null(style.Text);

                // No style, or one with no part, turns highlighting off; the colours come back
                // once a style is given again.
                editor.Style = null;
                Assert.Null(editor.Style.Fill);
                editor.Style = new HighlightStyle(new SolidBrush(Color.Red), null, null);
                // The red fill set on the previous line does not survive an all-null style.
                editor.Style = new HighlightStyle(null, null, null);
                Assert.Null(editor.Style.Fill);
                // A style with only an outline brings the outline colour back, but not the earlier
                // red fill.
                editor.Style = new HighlightStyle(null, new Pen(Color.Black), null);
                Assert.Equal(Color.Black, ColorOf(editor.Style.Outline));
                Assert.Null(editor.Style.Fill);
            }
        }
    }
}
