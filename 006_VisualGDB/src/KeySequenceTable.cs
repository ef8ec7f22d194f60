using System.Collections.Generic;
using System.Windows.Forms;

/// <summary>
/// The escape sequences an xterm-compatible terminal sends for special keys (cursor and editing
/// keys, function keys, the numeric keypad), without the leading ESC. Cursor keys switch
/// between "[A" and "OA" forms with the application cursor mode; keypad keys send their own
/// "O" sequences only in application keypad mode.
/// </summary>
public class KeySequenceTable
{
	readonly Dictionary<Keys, string> _EditingKeys = new Dictionary<Keys, string>
	{
		{ Keys.Insert, "[2~" },
		{ Keys.Delete, "[3~" },
		{ Keys.PageUp, "[5~" },
		{ Keys.PageDown, "[6~" },
		{ Keys.F1, "OP" },
		{ Keys.F2, "OQ" },
		{ Keys.F3, "OR" },
		{ Keys.F4, "OS" },
		{ Keys.F5, "[15~" },
		{ Keys.F6, "[17~" },
		{ Keys.F7, "[18~" },
		{ Keys.F8, "[19~" },
		{ Keys.F9, "[20~" },
		{ Keys.F10, "[21~" },
		{ Keys.F11, "[23~" },
		{ Keys.F12, "[24~" },
	};

	// Final characters of the cursor keys; "[" or "O" goes before them.
	readonly Dictionary<Keys, char> _CursorKeys = new Dictionary<Keys, char>
	{
		{ Keys.Up, 'A' },
		{ Keys.Down, 'B' },
		{ Keys.Right, 'C' },
		{ Keys.Left, 'D' },
		{ Keys.Home, 'H' },
		{ Keys.End, 'F' },
	};

	// Final characters of the keypad keys in application keypad mode ("O" goes before them).
	readonly Dictionary<Keys, char> _KeypadKeys = new Dictionary<Keys, char>
	{
		{ Keys.NumPad0, 'p' },
		{ Keys.NumPad1, 'q' },
		{ Keys.NumPad2, 'r' },
		{ Keys.NumPad3, 's' },
		{ Keys.NumPad4, 't' },
		{ Keys.NumPad5, 'u' },
		{ Keys.NumPad6, 'v' },
		{ Keys.NumPad7, 'w' },
		{ Keys.NumPad8, 'x' },
		{ Keys.NumPad9, 'y' },
		{ Keys.Multiply, 'j' },
		{ Keys.Add, 'k' },
		{ Keys.Separator, 'l' },
		{ Keys.Subtract, 'm' },
		{ Keys.Decimal, 'n' },
		{ Keys.Divide, 'o' },
		{ Keys.Return, 'M' },
	};

	/// <summary>
	/// Whether a key press came from the numeric keypad. Windows marks the navigation keys of the
	/// separate block and the keypad's Enter as extended, so a navigation key without the flag is
	/// a keypad key (NumLock off), and Enter with it is the keypad's Enter.
	/// </summary>
	public bool IsKeypadKey(Keys key, bool extendedKey)
	{
		switch (key)
		{
			case Keys.NumPad0:
			case Keys.NumPad1:
			case Keys.NumPad2:
			case Keys.NumPad3:
			case Keys.NumPad4:
			case Keys.NumPad5:
			case Keys.NumPad6:
			case Keys.NumPad7:
			case Keys.NumPad8:
			case Keys.NumPad9:
			case Keys.Multiply:
			case Keys.Add:
			case Keys.Separator:
			case Keys.Subtract:
			case Keys.Decimal:
			case Keys.Divide:
				return true;
			case Keys.Return:
				return extendedKey;
			case Keys.Up:
			case Keys.Down:
			case Keys.Left:
			case Keys.Right:
			case Keys.Home:
			case Keys.End:
			case Keys.PageUp:
			case Keys.PageDown:
			case Keys.Insert:
			case Keys.Delete:
				return !extendedKey;
			default:
				return false;
		}
	}

	/// <summary>
	/// The sequence (without ESC) for a key, or null when the key sends plain characters
	/// (letters, digits, keypad keys outside application keypad mode).
	/// </summary>
	public string GetSequence(Keys key, bool applicationKeypadMode, bool applicationCursorKeys, bool isKeypadKey)
	{
		char final;
		if (isKeypadKey && applicationKeypadMode && _KeypadKeys.TryGetValue(key, out final))
			return "O" + final;
		if (_CursorKeys.TryGetValue(key, out final))
			return (applicationCursorKeys ? "O" : "[") + final;
		string sequence;
		if (_EditingKeys.TryGetValue(key, out sequence))
			return sequence;
		return null;
	}
}
