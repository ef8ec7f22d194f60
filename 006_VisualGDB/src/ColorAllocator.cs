/*
 * Hands out distinct colors. Palette entries are given in list order until each one is marked
 * used, and after that random opaque colors are generated and passed to a handler that may replace
 * them. Release and ResetUsed return colors to the pool. The palette can be replaced, and it
 * starts as a copy of eight standard colors.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.ComponentModel;

public class ColorAllocator : Component
{
	private IContainer components;

	#region Construction
	public ColorAllocator()
	{
		InitializeComponent();
	}

	public ColorAllocator(IContainer container)
	{
		///
		/// Required for Windows.Forms Class Composition Designer support
		///
		container.Add(this);

		InitializeComponent();
	}
	#endregion

	#region Custom callbacks
	/// <summary>Fires when there is no more colors in the palette - a random one is generated and may be replaced by the handler</summary>
	public event ColorRequestHandler ColorRequested;
	public delegate void ColorRequestHandler(object sender, ref Color color);
	Random rnd = new Random();
	#endregion

	/// <summary>
	/// Returns true if the palette differs from the default in length or in any entry, so the same
	/// colors in a different order also count as custom.
	/// </summary>
	public bool HasCustomPalette()
	{
		if (Colors.Count != defaultPalette.Count)
			return true;
		for (int i = 0; i < Colors.Count; i++)
			if (Colors[i] != defaultPalette[i])
				return true;
		return false;
	}
	[System.ComponentModel.Category("Colors")]
	public List<Color>  Colors { get { return success; } set { success=value; } }
	public Color NextColor()
	{
		for (int i = 0; i < Colors.Count; i++)
			if (!used.ContainsKey(Colors[i]))
			{
				used[Colors[i]] = true;
				return Colors[i];
			}
		// OR-ing in the top byte sets alpha to 255, so the color is always opaque, and the random
		// low 24 bits pick the RGB channels.
		Color r = Color.FromArgb(rnd.Next() | unchecked((int)0xFF000000));
		if (ColorRequested != null)
			ColorRequested(this, ref r);
		used[r] = true;
		return r;
	}
	public void Release(Color color) { used.Remove(color); }
	public void ResetUsed() { used.Clear(); }

	protected override void Dispose(bool disposing)
	{
		if (disposing && components != null)
			components.Dispose();
		base.Dispose(disposing);
	}

	private void InitializeComponent()
	{
		components = new Container();
	}

	private static List<Color> defaultPalette = new List<Color>() { Color.Red, Color.Blue, Color.Lime, Color.Magenta, Color.Orange, Color.Cyan, Color.DarkOliveGreen, Color.Purple };
	List<Color> success = new List<Color>(defaultPalette);
	Dictionary<Color, bool> used = new Dictionary<Color, bool>();
}
