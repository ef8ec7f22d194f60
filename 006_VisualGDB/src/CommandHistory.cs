/*
 * Keeps up to ten distinct commands, oldest first, and walks them with wrap-around from a cursor
 * that Add resets.
 */
using System.Collections.Generic;

internal class CommandHistory
{
    private const int MaxEntries = 10;

    private int _Position;
    private List<string> _Entries = new List<string>();

    public string Current
    {
        get
        {
            if (_Entries.Count > 0)
                return _Entries[_Entries.Count - 1];
            return null;
        }
    }

    public void Add(string command)
    {
        int existingIndex = _Entries.IndexOf(command);
        // Appending before removing keeps existingIndex valid: adding "a" to [a, b, c] gives [a,
        // b, c, a], then [b, c, a].
        _Entries.Insert(_Entries.Count, command);
        if (existingIndex != -1)
            _Entries.RemoveAt(existingIndex);
        if (_Entries.Count > MaxEntries)
            _Entries.RemoveAt(0);
        // With the cursor one past the end, Move(-1) returns the newest entry and Move(1) wraps to
        // the oldest.
        _Position = _Entries.Count;
    }

    public string Move(int delta)
    {
        if (_Entries.Count == 0)
            return null;

        _Position += delta;
        if (_Position < 0)
            _Position = _Entries.Count - 1;
        if (_Position >= _Entries.Count)
            _Position = 0;

        return _Entries[_Position];
    }
}
