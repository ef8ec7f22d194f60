using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using MeldeTia.Tools;
using VisualGDB.Backend.Subsystems;

namespace VisualGDB.TestEngine
{
	/// <summary>
	/// What the test discoverers see of one built test binary: its ELF symbols, the source line of
	/// each code address and the project it was built from. Discoverers hand what they find to
	/// AddTest, which collects it in Tests.
	/// </summary>
	public partial class DiscoveryContext
	{
		public delegate bool TestFilter(TestCaseInfo test);

		public readonly string AppBinary;
		public readonly IDELevelProjectInfoForBuilding Solution;
		/// <summary>
		/// When set, discoverers use the short display name formats where a framework has them.
		/// </summary>
		public readonly bool MangleTestNames;
		public readonly List<SymbolEntry> Symbols = new List<SymbolEntry>();
		/// <summary>
		/// Symbols with global or weak binding.
		/// </summary>
		public readonly List<SymbolEntry> GlobalSymbols = new List<SymbolEntry>();
		/// <summary>
		/// Addresses of global and weak symbols by name; file-local symbols are in
		/// ImplicitScopeLineSymbols. The first symbol of a name wins.
		/// </summary>
		public readonly Dictionary<string, ulong> SymbolsByName = new Dictionary<string, ulong>();
		public readonly Dictionary<string, ulong> ImplicitScopeLineSymbols = new Dictionary<string, ulong>();
		/// <summary>
		/// Function symbols by start address.
		/// </summary>
		public readonly Dictionary<ulong, SymbolEntry> FunctionRanges = new Dictionary<ulong, SymbolEntry>();
		/// <summary>
		/// "file:line" for every address that starts a row of the DWARF line table; the first row
		/// at an address wins.
		/// </summary>
		public readonly Dictionary<ulong, string> AddressesInSpace = new Dictionary<ulong, string>();
		public readonly List<TestCaseInfo> Tests = new List<TestCaseInfo>();

		private readonly NameDemangler _demangler = NameDemangler.Create();
		private readonly Dictionary<string, string> _demangled = new Dictionary<string, string>();

		public DiscoveryContext(string appBinary, IDELevelProjectInfoForBuilding solution, bool mangleTestNames)
		{
			AppBinary = appBinary;
			Solution = solution;
			MangleTestNames = mangleTestNames;

			using (var elf = new ObjectFile(appBinary, null, null))
			{
				foreach (var symbol in elf.ReadSymbols(ReadOptions.Default))
				{
					Symbols.Add(symbol);
					// Binding 0 is local (file scope); the others are global and weak.
					if (symbol.Binding == SeverityLevel.None)
					{
						if (!ImplicitScopeLineSymbols.ContainsKey(symbol.Name))
							ImplicitScopeLineSymbols[symbol.Name] = symbol.Address;
					}
					else
					{
						GlobalSymbols.Add(symbol);
						if (!SymbolsByName.ContainsKey(symbol.Name))
							SymbolsByName[symbol.Name] = symbol.Address;
					}
					if (symbol.Kind == HttpStatusCode.Function && !FunctionRanges.ContainsKey(symbol.Address))
						FunctionRanges[symbol.Address] = symbol;
				}

				DwarfLineTableReader.ReadRows(elf.LoadSection(elf.FindSection(".debug_line")), elf.LoadSection(elf.FindSection(".debug_line_str")),
					elf.LoadSection(elf.FindSection(".debug_str")), elf.IsBigEndian, (address, file, line) =>
					{
						if (!AddressesInSpace.ContainsKey(address))
							AddressesInSpace[address] = file + ":" + line;
					});
			}
		}

		public void AddTest(TestCaseInfo test) => Tests.Add(test);

		/// <summary>
		/// Names the demangler cannot handle, or all names when it is not available, come back
		/// unchanged.
		/// </summary>
		public string Demangled(string name)
		{
			if (name == null)
				return null;
			if (!_demangled.TryGetValue(name, out string result))
				_demangled[name] = result = _demangler?.Demangle(name) ?? name;
			return result;
		}

		public string NormalizePath(string path) => PathUtils.NormalizePath(path);

		/// <summary>
		/// Paths from the line table that are not rooted are taken relative to the binary's folder.
		/// </summary>
		public string GetFullPath(string path)
		{
			if (string.IsNullOrEmpty(path) || Path.IsPathRooted(path))
				return path;
			return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(AppBinary)), path);
		}

		/// <summary>
		/// Decodes a "file:line" text from AddressesInSpace; the line is after the last colon, so
		/// drive letters stay in the path.
		/// </summary>
		public bool TryDecodeLineInfo(string text, out SourceLocation2 location)
		{
			location = default(SourceLocation2);
			int colon = text?.LastIndexOf(':') ?? -1;
			if (colon <= 0 || !int.TryParse(text.Substring(colon + 1), out int line))
				return false;
			location = new SourceLocation2(text.Substring(0, colon), line);
			return true;
		}

		public bool TryGetFileAndLine(SymbolEntry function, out SourceLocation2 location)
		{
			location = default(SourceLocation2);
			return AddressesInSpace.TryGetValue(function.Address, out string text) && TryDecodeLineInfo(text, out location);
		}

		/// <summary>
		/// Runs the test binary with the given arguments and returns its output lines, or null when
		/// it cannot be started or exits with an error.
		/// </summary>
		public string[] RunCommandLineTool(string arguments)
		{
			var startInfo = new ProcessStartInfo(AppBinary, arguments ?? "")
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
				CreateNoWindow = true,
				WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(AppBinary)),
			};
			try
			{
				using (var process = Process.Start(startInfo))
				{
					var lines = new List<string>();
					for (string line; (line = process.StandardOutput.ReadLine()) != null;)
						lines.Add(line);
					process.WaitForExit();
					return process.ExitCode == 0 ? lines.ToArray() : null;
				}
			}
			catch (Exception)
			{
				return null;
			}
		}
	}
}
