/*
 * Lists three display modes named Text, Hex and Both.
 */
using System.Windows;

using VisualTTY;

namespace SmarTTY.GUI
{
	public enum EffectiveDisplayMode
	{
		Text,
		Hex,
		Both,
	}
}
