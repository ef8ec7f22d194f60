/*
 * Builds the marker format used to draw refactoring-suggestion tags: a dotted dark-gray border
 * over a background picked for a light or a dark editor theme.
 */
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Media;

[Export(typeof(EditorFormatDefinition))]
[Name("Dravidor/RefactorTagK")]
[UserVisible(true)]
class RefactorMarkerFormat : MarkerFormatDefinition
{
	/// <summary>
	/// Must stay equal to the Name attribute above, because RefactorTag passes this string to find
	/// the format.
	/// </summary>
	public const string TagTypeName = "Dravidor/RefactorTagK";
	public RefactorMarkerFormat()
	{
		bool darkTheme = false;
		try
		{
			var app = Application.Current;
			var comboBoxBackgroundColor = (app.TryFindResource(GalleRio.VsBrushKeys.ComboBoxGlyphKey) as System.Windows.Media.SolidColorBrush)?.Color;
			if (comboBoxBackgroundColor.HasValue)
			{
				// Mean of R, G and B scaled to 0..1; for example a glyph color of (200, 200, 200)
				// gives 600 / 765 ≈ 0.78, which counts as a dark theme.
				double fBrightness = (comboBoxBackgroundColor.Value.R + comboBoxBackgroundColor.Value.G + comboBoxBackgroundColor.Value.B) / (3d * 255d);
				//A light glyph color indicates a dark theme
				if (fBrightness > 0.5)
				{
					darkTheme = true;
				}
			}
		}
		catch
		{
			// Any failure while reading the resource leaves darkTheme false, so the light
			// background is used.
			;
		}

		if (darkTheme)
		{
			Border = new Pen(new SolidColorBrush(Colors.DarkGray), 2) { DashStyle = DashStyles.Dot };
			BackgroundColor = Color.FromArgb(255, 51, 51, 51);
		}
		else
		{
			BackgroundColor = Color.FromArgb(0xFF, 244, 244, 244);
			Border = new Pen(new SolidColorBrush(Colors.DarkGray), 2) { DashStyle = DashStyles.Dot };
		};
		DisplayName = "Refactoring Suggestion";
		ZOrder = 10;
	}
}
