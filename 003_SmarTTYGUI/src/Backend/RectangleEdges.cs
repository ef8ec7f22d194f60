using System;

namespace SmarTTY.GUI.Backend
{
	/// <summary>Edges of a rectangle (several may be set at once, near a corner).</summary>
	[Flags]
	public enum RectangleEdges
	{
		None = 0,
		Left = 1,
		Top = 2,
		Right = 4,
		Bottom = 8,
	}
}
