using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// The symbols the user marked as favorites in the code explorer, kept in a file (one symbol a
/// line) and saved whenever they change. Lists can also be saved to and loaded from other files.
/// </summary>
internal class FavoriteSymbolList : IDisposable
{
	readonly string _Path;
	readonly List<string> _Symbols = new List<string>();

	public event EventHandler Changed;

	public FavoriteSymbolList(string path)
	{
		_Path = path;
		try
		{
			if (_Path != null && File.Exists(_Path))
				_Symbols.AddRange(ReadList(_Path));
		}
		catch (IOException)
		{
		}
	}

	static IEnumerable<string> ReadList(string path)
	{
		return File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0).Distinct();
	}

	public IReadOnlyList<string> Symbols => _Symbols;

	public bool Contains(string symbol)
	{
		return _Symbols.Contains(symbol);
	}

	public void Add(string symbol)
	{
		if (string.IsNullOrEmpty(symbol) || _Symbols.Contains(symbol))
			return;
		_Symbols.Add(symbol);
		OnChanged();
	}

	public void Remove(string symbol)
	{
		if (_Symbols.Remove(symbol))
			OnChanged();
	}

	/// <summary>Removes all favorites.</summary>
	public void Clear()
	{
		_Symbols.Clear();
		OnChanged();
	}

	/// <summary>Replaces the favorites with the list saved in the file.</summary>
	public void Load(string path)
	{
		var loaded = ReadList(path).ToList();
		_Symbols.Clear();
		_Symbols.AddRange(loaded);
		OnChanged();
	}

	/// <summary>Saves the favorites to the file.</summary>
	public void SaveAs(string path)
	{
		File.WriteAllLines(path, _Symbols);
	}

	void OnChanged()
	{
		if (_Path != null)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_Path)));
			File.WriteAllLines(_Path, _Symbols);
		}
		Changed?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>Stops telling listeners about changes (the list is saved on each change, so nothing is left to write).</summary>
	public void Dispose()
	{
		Changed = null;
	}
}
