/*
 * Resolves build variables stored by name as one of four kinds: literal text, templates containing
 * $(...) references, transforms of another variable, or provider callbacks. Transform and
 * ExpandEscapedVariables replace each reference in a string by looking up its name and evaluating
 * the entry. Evaluation recurses through InternalReplaceVariables, GetVariableValue and
 * EvaluateVariable, and a depth counter ends reference cycles. Evaluated values are cached on
 * their entry and tagged with a generation number. Every setter and Invalidate bump the
 * generation, so cached values are recomputed on their next read. Names without a definition fall
 * back to process environment variables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.CodeDom.Compiler;
using System.IO;
using System.Reflection;
using VisualGDBExtensibility;
using System.Collections;
using VisualGDBProjectHelpers;
using System.Xml.Serialization;
using VisualGDB;
using System.Windows.Forms;
using MeldeTia.Tools;

internal class BuildVariableResolver : VariableManager, IStringTransformer
{
	/// <summary>
	/// Depth limit for nested evaluation. Neither entry in a cycle such as A=$(B), B=$(A) gets its
	/// cache tag until its evaluation returns, so the recursion continues until the level passes
	/// this limit and GetVariableValue throws.
	/// </summary>
	private const int MaxNestedVariables = 100;

	/// <summary>
	/// Number of CPU hardware threads that can be used by a process
	/// </summary>
	private readonly static int s_ProcessorCount = System.Environment.ProcessorCount;
	/// <summary>
	/// Captures the name inside $(...). Dots are allowed so that a modifier suffix, as in
	/// $(BuildDir.unixstyle), is captured along with the name.
	/// </summary>
	static readonly Regex VarRe = new Regex(@"\$\(([a-zA-Z0-9_\-\.]+)\)");
	/// <summary>
	/// Captures everything between $$VGDB: and the next dollar sign.
	/// </summary>
	static readonly Regex VGDBVarRe = new Regex(@"\$\$VGDB:([^\$]+)\$\$");

	/// <summary>
	/// Context given to providers on normal reads; reads made with skipDynamic build an
	/// environment-scoped context instead.
	/// </summary>
	ResolveContext _context;
	/// <summary>
	/// A cached value is reused only while its entry's Version equals this counter.
	/// </summary>
	int _curGeneration;
	Dictionary<string, VariableEntry> _varDefinitions = new Dictionary<string, VariableEntry>();

	/// <summary>
	/// Turns the result of PathUtils.NormalizePath into forward-slash form with no drive colon.
	/// C:\Dir\x becomes c/Dir/x, a path starting with a backslash loses its first two characters,
	/// and any other path has its slashes flipped and leading slashes trimmed.
	/// </summary>
	public static string NormalizePath(string path)
	{
		path = PathUtils.NormalizePath(path);
		if (path == null)
			return null;

		// The length check sends a bare drive such as C: to the last branch, which leaves it
		// unchanged.
		if (path.Length > 2 && path[1] == ':')
			return char.ToLower(path[0]).ToString() + path.Substring(2).Replace('\\', '/');

		if (path.StartsWith("\\"))
			return path.Substring(2).Replace('\\', '/');

		return path.Replace('\\', '/').TrimStart('/');
	}

	public static string NormalizeLowerPath(string path)
	{
		string result = NormalizePath(path);
		if (result != null)
			result = result.ToLower();
		return result;
	}

	public BuildVariableResolver()
		: this(null, null)
	{
	}

	/// <summary>
	/// A later SetVariable with the same name replaces the earlier entry. Property sheet values
	/// therefore override project variables, and the built-in names set below override both.
	/// </summary>
	public BuildVariableResolver(IEnumerable<BuildVariable> variables, IEnumerable<ImportedPropertySheet> propertySheets)
	{
		_context = new ResolveContext(this, false);

		if (variables != null)
		{
			foreach (var variable in variables)
			{
				SetVariable(variable.Name, variable.EffectiveValue);
				// Variables flagged for the environment are also collected in PromotedVariables,
				// which is created on first use.
				if (variable.PromoteToEnvironment)
				{
					if (PromotedVariables == null)
						PromotedVariables = new List<BuildVariable>();
					PromotedVariables.Add(variable);
				}
			}
		}

		if (propertySheets != null)
		{
			foreach (var sheet in propertySheets)
			{
				if (sheet.Values != null)
					foreach (var kv in sheet.Values)
						SetVariable(kv.Key, kv.Value);
			}
		}

		SetVariable("VISUALKERNEL_DIR", Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
		SetVariable("LocalMultiThreadedBuildFlags", "-j" + s_ProcessorCount.ToString());
		// Stored as a template because it references $(VISUALKERNEL_DIR), so it follows later
		// changes to that variable.
		SetVariable(VariableManager.LldbMiVariable, "$(VISUALKERNEL_DIR)\\lldb-mi.exe");
		// Environment-scoped reads, such as those made by GetResolvedValues and
		// ToVariableReference, only locate CMake. Normal reads pass the install-if-missing flag.
		SetProviderVariable(VariableManager.CMakePathVariable, context => AppDirectories.GetToolPath(AppDirectories.BuildTypeFlag.Default, context.IsEnvironmentScoped ? AppDirectories.ArduinoToolIds.LocateOnly : AppDirectories.ArduinoToolIds.InstallIfMissing), false);

		// Uses the configured IDE directory when it is non-empty, and otherwise the Arduino folder
		// relative to the assembly.
		string arduinoDir = ArduinoSettingsProvider.GetGlobalSettings()?.IDEDirectory;
		if (arduinoDir != null && arduinoDir != "")
			SetVariable("ARDUINO_ROOT", arduinoDir);
		else
			SetVariable("ARDUINO_ROOT", HostHelpers.GetAssemblyRelativePath("Arduino"));

		SetVariable("DOCUMENTS_ROOT", System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal));
	}

	/// <summary>
	/// Replaces $(...) variables with their values
	/// </summary>
	public override string Transform(string str)
	{
		return InternalReplaceVariables(str, null, 0, VarRe);
	}

	/// <summary>
	/// Replaces $$VGDB:...$$ variables with their values
	/// </summary>
	public string ExpandEscapedVariables(string str)
	{
		return InternalReplaceVariables(str, null, 0, VGDBVarRe);
	}

	/// <summary>
	/// Replaces $(...) variables with the values, passing the primary variable explicitely.
	/// </summary>
	private string InternalReplaceVariables(string str, string primary, int level, Regex re)
	{
		if (string.IsNullOrEmpty(str) || str.IndexOf('$') == -1)
			return str;//handle normal strings quickly as they are more likely to occur

		int currentIndex = 0;

		StringBuilder rs = new StringBuilder();
		// A match that resolves neither to a definition nor to an environment variable is skipped
		// with currentIndex unchanged. Its original text is then copied along with the next gap,
		// so it stays in the output.
		foreach (Match m in re.Matches(str))
		{
			var name = m.Groups[1].ToString();
			string indexer = null;

			// Text after the last dot is split off as a lower-cased modifier, so
			// BuildDir.UnixStyle looks up BuildDir with the modifier unixstyle.
			int dot = name.LastIndexOf('.');
			if (dot != -1)
			{
				indexer = name.Substring(dot + 1).ToLower();
				name = name.Substring(0, dot);
			}

			VariableEntry e;

			string value;
			// Inside a template, primary carries the top-level name down so the loop error names
			// it. A definition that evaluates to null falls back to the environment variable of
			// the same name.
			if (!_varDefinitions.TryGetValue(name, out e) || (value = GetVariableValue(primary == null ? name : primary, e, level)) == null)
			{ 
				value = System.Environment.GetEnvironmentVariable(name);
				if (value == null)
					continue;
			}

			// Modifiers apply only when a definition exists, even if its value came from the
			// environment. An unknown modifier leaves the value unchanged.
			if (e != null && indexer == "unixstyle")
				value = NormalizePath(value);
			else if (e != null && indexer?.ToLower() == "forwardslashes")
				value = value?.Replace('\\', '/');
			else if (e != null && indexer?.ToLower() == "nospaces")
				value = value?.Replace(' ', '_');
			else if (e != null && indexer?.ToLower() == "defuse")
				value = PathUtils.MakeValidName(value, PathUtils.NameKind.CppIdentifier);

			int pos = m.Groups[0].Index;
			rs.Append(str.Substring(currentIndex, pos - currentIndex));
			rs.Append(value);
			currentIndex = pos + m.Groups[0].Length;
		}
		if (currentIndex < str.Length)
			rs.Append(str.Substring(currentIndex));

		return rs.ToString();
	}

	/// <summary>
	/// The modifier suffixes that InternalReplaceVariables recognizes.
	/// </summary>
	public static readonly string[] ModifierNames = new[] { "unixstyle", "forwardslashes", "nospaces", "defuse" };

	/// <summary>
	/// Replaces path-like strings such as C:\Dir with $(SomeVariableEntry)\Dir
	/// </summary>
	public override string ToVariableReference(string b, params string[] excludeVariables)
	{
		// Any exception, including the loop error from GetVariableValue, returns the input
		// unchanged.
		try
		{
			Dictionary<string, bool> exclusions = new Dictionary<string, bool>();
			
			if(excludeVariables != null)
				foreach (var s in excludeVariables)
					if (s != null)
						exclusions[s] = true;

			int bestLength = 0;
			List<string> replacementCandidates = new List<string>();
			// Keeps the variables whose non-blank value is the longest case-insensitive prefix of
			// b. A longer match clears the list, and an equal one joins it. With BuildDir =
			// C:\Proj\Build, C:\proj\build\a.elf becomes $(BuildDir)\a.elf.
			foreach (var kv in _varDefinitions)
			{
				if (exclusions.ContainsKey(kv.Key)) continue;//we can't re-expand a variable check to itself

				var val = GetVariableValue(kv.Key, kv.Value, 0, true);
				if (!string.IsNullOrEmpty(val?.Trim()) && b.StartsWith(val, StringComparison.InvariantCultureIgnoreCase) && val.Length >= bestLength)
				{
					if (val.Length != bestLength)
						replacementCandidates.Clear();

					bestLength = val.Length;
					replacementCandidates.Add(kv.Key);
				}
			}

			if (bestLength == 0 || replacementCandidates.Count == 0)
				return b;

			// Ties go to BuildDir when it is among the candidates, and otherwise to the first
			// candidate in dictionary enumeration order.
			string replacement = replacementCandidates[0];

			if (replacementCandidates.Count > 1 && replacementCandidates.Contains("BuildDir"))
				replacement = "BuildDir";

			return string.Format("$({0}){1}", replacement, b.Substring(bestLength));
		}
		catch
		{
			return b;
		}
	}

	/// <summary>
	/// Resolve the specific variable (which can be either directly submitted or referenced in a string)
	/// </summary>
	string GetVariableValue(string primaryVar, VariableEntry c, int level, bool skipDynamic = false)
	{
		// Literals return before the depth check, so they never count toward MaxNestedVariables.
		if (c is VariableEntry.LiteralEntry)
			return (c as VariableEntry.LiteralEntry).Text;

		if (level > MaxNestedVariables)
			throw new Exception(string.Format("Exceeded {0} iterations while trying to resolve $({1}). Check your project settings for infinite variable loops.", MaxNestedVariables, primaryVar));	//This is to prevent infinite loops

		if (c == null) return null;
		
		// Re-evaluates when the tag is from an older generation or when IsDirty asks for every
		// read. A value computed with skipDynamic is cached like any other and served to later
		// reads of the same generation.
		if (c.Version != _curGeneration || c.IsDirty)
		{
			c.CachedValue = EvaluateVariable(primaryVar, c, level, skipDynamic);
			c.Version = _curGeneration;
		}

		return c.CachedValue;
	}

	/// <summary>
	/// Evaluate the variable entry.
	/// </summary>
	string EvaluateVariable(string primaryVar, VariableEntry entry, int level, bool skipDynamic = false)
	{
		if(entry is VariableEntry.LiteralEntry)
			return (entry as VariableEntry.LiteralEntry).Text;

		var templateEntry = entry as VariableEntry.TemplateEntry;
		if(templateEntry != null)
		{
			var template = templateEntry.Template;
			// Templates expand only $(...) references, one level deeper.
			return InternalReplaceVariables(template, primaryVar, level + 1, VarRe);
		}

		VariableEntry.TransformedEntry transformed = entry as VariableEntry.TransformedEntry;
		VariableEntry m;
		if (transformed != null)
		{
			if (transformed.Transform == null || transformed.SourceName == null)
				return null;

			if (!_varDefinitions.TryGetValue(transformed.SourceName, out m))
				return null;

			// The source is evaluated directly, bypassing its cache. A missing source or a
			// throwing transform yields null, which leads InternalReplaceVariables to try the
			// environment.
			string @base = EvaluateVariable(primaryVar, m, level + 1, skipDynamic);

			try
			{
				return transformed.Transform(@base);
			}
			catch
			{
				return null;
			}
		}

		VariableEntry.ProviderEntry dynamic = entry as VariableEntry.ProviderEntry;
		if (dynamic != null)
		{
			if (dynamic.Provider == null)
				return null;

			string generated = dynamic.Provider(skipDynamic ? new ResolveContext(this, true) : _context);
			// Provider output is expanded again, so a provider may return text that contains
			// $(...) references.
			return InternalReplaceVariables(generated, primaryVar, level + 1, VarRe);
		}

		return null;
	}

	public override void SetValue(string name, string value)
	{
		SetVariable(name, value);
	}

	/// <summary>
	/// Assign a text variable
	/// </summary>
	public void SetVariable(string name, string value)
	{
		// Empty names are ignored, and a null value is stored as empty text.
		if (string.IsNullOrEmpty(name)) return;

		if (value == null)
			value = "";

		// Only $(...) makes a template; $$VGDB:...$$ text is kept literally.
		if (value.IndexOf("$(") == -1)
			_varDefinitions[name] = new VariableEntry.LiteralEntry { Version = _curGeneration, Text = value };//If there are no macros, we can save this to speed up the variable processing
		else
			_varDefinitions[name] = new VariableEntry.TemplateEntry { Version = _curGeneration, Template = value };
		
		// Incrementing after the assignment leaves the new entry one generation behind, so its
		// first read evaluates it, and every other cached value goes stale. At generation 5 the
		// entry gets Version 5 and the counter becomes 6.
		_curGeneration++;
	}

	/// <summary>
	/// Assign a variable computed from the value of another variable
	/// </summary>
	public void SetTransformedVariable(string name, ValueTransform tr, string otherVariable)
	{
		// The source is looked up by name at evaluation time, so it may be defined later.
		_varDefinitions[name] = new VariableEntry.TransformedEntry { Version = _curGeneration, SourceName = otherVariable, Transform = tr };
		_curGeneration++;
	}

	/// <summary>
	/// Assign a dynamically-generated variable
	/// </summary>
	public void SetProviderVariable(string name, ValueProvider generator, bool alwaysReevaluate = false)
	{
		// alwaysReevaluate sets IsDirty, which makes GetVariableValue call the provider on every
		// read.
		_varDefinitions[name] = new VariableEntry.ProviderEntry { Version = _curGeneration, Provider = generator, IsDirty = alwaysReevaluate };
		_curGeneration++;
	}

	/// <summary>
	/// Forces the cached variable values to be re-evaluated
	/// </summary>
	public void Invalidate()
	{
		_curGeneration++;
	}

	/// <summary>
	/// Lazily evaluates each definition with environment-scoped providers and skips entries that
	/// resolve to null.
	/// </summary>
	public override IEnumerable<KeyValuePair<string, string>> GetResolvedValues()
	{
		foreach (var kv in _varDefinitions)
		{
			var val = GetVariableValue(kv.Key, kv.Value, 0, true);
			if (val == null)
				continue;
			yield return new KeyValuePair<string, string>(kv.Key, val);
		}
	}

	/// <summary>
	/// Prefixes each double quote with a backslash, so a"b becomes a\"b.
	/// </summary>
	public static string EscapeQuotes(string val)
	{
		if (val == null)
			return val;

		return val.Replace("\"", @"\""");
	}

	public class ResolveContext
	{
		public readonly BuildVariableResolver Owner;
		/// <summary>
		/// True for reads made with skipDynamic.
		/// </summary>
		public readonly bool IsEnvironmentScoped;

		public ResolveContext(BuildVariableResolver owner, bool isEnvironmentScoped)
		{
			Owner = owner;
			IsEnvironmentScoped = isEnvironmentScoped;
		}
	}

	/// <summary>
	/// Base of the four definition kinds. Version and CachedValue form the generation-tagged cache,
	/// and IsDirty forces a re-evaluation on each read.
	/// </summary>
	private abstract class VariableEntry
	{
		public int Version;
		public string CachedValue;
		public bool IsDirty;

		public class LiteralEntry : VariableEntry
		{
			public string Text;
		}

		public class TemplateEntry : VariableEntry
		{
			public string Template;
		}

		public class TransformedEntry : VariableEntry
		{
			public string SourceName;
			public ValueTransform Transform;
		}

		public class ProviderEntry : VariableEntry
		{
			public ValueProvider Provider;
		}
	}

	public delegate string ValueProvider(ResolveContext context);
	public delegate string ValueTransform(string value);
}
