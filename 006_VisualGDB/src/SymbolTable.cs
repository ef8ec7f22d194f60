/*
 * Builds an exact-match index of kernel symbols from lines in /proc/kallsyms format, read on the
 * target with sudo, taken from given lines or read from a file. Each entry is keyed by the line's
 * third field and its optional bracketed module, so a later line overwrites an earlier one with
 * the same key. Find does exact lookups, and FindUnique takes a prefix only when exactly one entry
 * matches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using MeldeTia.Tools;
using VisualGDBExtensibility;

class SymbolTable
{
	Dictionary<SymbolKey, SymbolInfo2> _ByNameTypeAndModule = new Dictionary<SymbolKey, SymbolInfo2>();

	public SymbolTable(ProjectContext4 context)
	{
		using (var remote = HostHelpers.AppServices.HostConnectionFactory.OpenTarget(context.AlternateRemoteHost, AccessFlags8.None, null))
		{
			int sudoResult;
			var symbolLines = remote.ExecuteCapture(out sudoResult, "cat", "/proc/kallsyms", null, null, 30000, true, CommandFlags.UseSUDO, null);
			if (symbolLines == null)
				throw new Exception("Failed to list /proc/kallsyms");
			Init(symbolLines);
		}
	}

	public SymbolTable(IEnumerable<string> kallsysmsLines)
	{
		Init(kallsysmsLines);
	}

	public SymbolTable(string kallsysmsPath)
	{
		Init(File.ReadAllLines(kallsysmsPath));
	}

	private void Init(IEnumerable<string> kallsysmsLines)
	{
		// Groups: hex address, an unused second field, the third field stored as the name, and the
		// remainder holding an optional "[module]"; "ffffffffc0001000 t foo_init [foo]" gives name
		// foo_init, module foo.
		Regex addressAndName = new Regex("^([0-9a-fA-F]+) ([^ \t]+) ([^ \t]+)(.*)");
		foreach (var line in kallsysmsLines)
		{
			var match = addressAndName.Match(line);
			if (match.Success)
			{
				ulong address = ulong.Parse(match.Groups[1].Value, System.Globalization.NumberStyles.HexNumber);
				string type = match.Groups[3].Value;
				string infoField = match.Groups[4].Value.Trim();
				string module = null;
				if (infoField.StartsWith("["))
					module = infoField.Trim('[', ']');
				if (address != 0)
					AllAddressesZero = false;
				_ByNameTypeAndModule[new SymbolKey(type, module)] = new SymbolInfo2() { Name = type, Address = address, ModuleName = module };
			}
		}
	}

	public SymbolInfo2 Find(string name, string module = null)
	{
		return _ByNameTypeAndModule.GetOrDefault(new SymbolKey(name, module));
	}

	/// <summary>
	/// With prefix "foo" and entries foo_a and foo_b, no match is unique, so an empty SymbolInfo2
	/// with a null Name is returned.
	/// </summary>
	public SymbolInfo2 FindUnique(string start, string module = null)
	{
		var suitable = _ByNameTypeAndModule.Where(kv => kv.Key.Name.StartsWith(start) && kv.Key.ModuleName == module).ToArray();
		if (suitable.Length == 1)
			return suitable[0].Value;
		return new SymbolInfo2();
	}

	public struct SymbolInfo2
	{
		public string Name;
		public string ModuleName;
		public ulong Address;

		public override string ToString()
		{
			return Name;
		}
	}

	/// <summary>
	/// Default struct equality is used as the dictionary key, so name and module must both match; a
	/// null module matches only entries listed without a module.
	/// </summary>
	public struct SymbolKey
	{
		public string Name;
		public string ModuleName;

		public SymbolKey(string name, string module = null)
		{
			this.Name = name;
			this.ModuleName = module;
		}

		public override string ToString()
		{
			string result = this.Name;
			if (this.ModuleName != null)
				result += " [" + ModuleName + "]";
			return result;
		}
	}


	/// <summary>
	/// Starts true and is cleared by the first nonzero address, so an empty listing also reports
	/// true.
	/// </summary>
	public bool AllAddressesZero { get; private set; } = true;
}
