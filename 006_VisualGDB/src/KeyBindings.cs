using System;
using System.Collections.Generic;
using System.Windows.Forms;

/// <summary>
/// Keyboard shortcuts of the editor commands.
/// </summary>
public static class KeyBindings
{
	/// <summary>
	/// One shortcut: a key with the Ctrl, Shift and Alt modifiers it needs. Written as text like
	/// "Ctrl+Shift+R", which TryParse reads back.
	/// </summary>
	public class KeyBinding
	{
		public bool Control, Shift, Alt;
		public Keys Key;

		public KeyBinding()
		{
		}

		/// <summary>The shortcut of a key press as a KeyDown handler sees it.</summary>
		public KeyBinding(KeyEventArgs e)
		{
			Control = e.Control;
			Shift = e.Shift;
			Alt = e.Alt;
			Key = e.KeyCode;
		}

		/// <summary>Whether a key press is this shortcut.</summary>
		public bool Matches(KeyEventArgs e) => e.KeyCode == Key && e.Control == Control && e.Shift == Shift && e.Alt == Alt;

		static bool IsModifierKey(Keys key) => key == Keys.ControlKey || key == Keys.ShiftKey || key == Keys.Menu || key == Keys.LControlKey || key == Keys.RControlKey || key == Keys.LShiftKey || key == Keys.RShiftKey || key == Keys.LMenu || key == Keys.RMenu;

		public override string ToString()
		{
			List<string> parts = new List<string>();
			if (Control)
				parts.Add("Ctrl");
			if (Shift)
				parts.Add("Shift");
			if (Alt)
				parts.Add("Alt");
			// A press of a modifier alone shows only the modifiers.
			if (Key != Keys.None && !IsModifierKey(Key))
				parts.Add(Key.ToString());
			return string.Join("+", parts.ToArray());
		}

		/// <summary>
		/// Reads text written by ToString. Fails on empty text, an unknown key name, or a
		/// shortcut without a key.
		/// </summary>
		public static bool TryParse(string text, out KeyBinding binding)
		{
			binding = null;
			if (string.IsNullOrWhiteSpace(text))
				return false;
			KeyBinding result = new KeyBinding();
			foreach (string rawPart in text.Split('+'))
			{
				string part = rawPart.Trim();
				if (part.Equals("Ctrl", StringComparison.OrdinalIgnoreCase) || part.Equals("Control", StringComparison.OrdinalIgnoreCase))
					result.Control = true;
				else if (part.Equals("Shift", StringComparison.OrdinalIgnoreCase))
					result.Shift = true;
				else if (part.Equals("Alt", StringComparison.OrdinalIgnoreCase))
					result.Alt = true;
				else
				{
					Keys key;
					if (result.Key != Keys.None || !Enum.TryParse(part, true, out key) || key == Keys.None || IsModifierKey(key))
						return false;
					result.Key = key;
				}
			}
			if (result.Key == Keys.None)
				return false;
			binding = result;
			return true;
		}
	}
}
