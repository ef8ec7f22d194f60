using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// Base of the pop-up forms that show suggestion lists next to the caret, with the DPI helpers the
/// pop-ups and their controls size themselves by.
/// </summary>
public class CompletionFormBase : FormBase
{
	/// <summary>True when the screen's DPI differs from 96.</summary>
	public static bool IsHighDpi()
	{
		return DpiScalingEnabled;
	}

	/// <summary>The screen's DPI over 96, in both directions.</summary>
	public static SizeF GetDpiScale()
	{
		return DpiScaleFactor;
	}

	/// <summary>The same as GetDpiScale.</summary>
	public static SizeF QueryScale()
	{
		return DpiScaleFactor;
	}

	/// <summary>Gives a tool strip of a pop-up the common look (no grip; flat strips have no border).</summary>
	public static void InitializeToolStrip(ToolStrip toolStrip, bool flat)
	{
		TweakToolStrip(toolStrip, flat);
	}
}
