using System.Collections.Generic;
using System.Linq;
using System.Text;

/// <summary>
/// One CMake configure run as CMakeConfigBuilder works it out: the source and build directories,
/// the generator, the cache variables passed with -D, the environment variables, the toolchain
/// file and the Python environment. Arguments gives the command line that runs it from the build
/// directory.
/// </summary>
internal class BuildPaths
{
	/// <summary>A name and value: a cache variable ("-DNAME=VALUE") or an environment variable.</summary>
	public class CMakeVariable
	{
		public string Name;
		public string Value;

		public CMakeVariable(string name, string value)
		{
			Name = name;
			Value = value;
		}

		/// <summary>Parses "NAME=VALUE" (a definition as the user types it); text without '=' is a name with an empty value.</summary>
		public static CMakeVariable Parse(string definition)
		{
			definition = (definition ?? "").Trim();
			if (definition.StartsWith("-D"))
				definition = definition.Substring(2);
			int pos = definition.IndexOf('=');
			if (pos < 0)
				return new CMakeVariable(definition, "");
			return new CMakeVariable(definition.Substring(0, pos), definition.Substring(pos + 1));
		}

		/// <summary>The variable as a cmake argument ("-DNAME=VALUE"); quoted when it holds spaces or quotes and quote is set.</summary>
		public string ToDefinition(bool quote)
		{
			string definition = "-D" + Name + "=" + (Value ?? "");
			return quote ? Quote(definition) : definition;
		}

		public override string ToString() => Name + "=" + Value;
	}

	public string SourceDirectory;
	public string BuildDirectory;
	/// <summary>The source directory as seen from the build directory ("..").</summary>
	public string RelativeSourceDirectory;
	public List<CMakeVariable> CacheVariables = new List<CMakeVariable>();
	public List<CMakeVariable> EnvironmentVariables = new List<CMakeVariable>();
	/// <summary>The generator ("Ninja", "Unix Makefiles").</summary>
	public string Generator;
	/// <summary>The toolchain file, when one is generated next to the sources; null otherwise.</summary>
	public string ToolchainFile;
	/// <summary>The name of the CMake configure preset the invocation uses; null when it uses none (the settings are passed on the command line).</summary>
	public string ConfigurePreset;
	public PythonEnvironment PythonEnvironment;

	static string Quote(string arg)
	{
		if (arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '"', ';' }) < 0)
			return arg;
		return "\"" + arg.Replace("\"", "\\\"") + "\"";
	}

	/// <summary>
	/// The arguments of cmake run in the build directory: the generator, every cache variable
	/// as -D (later ones win in CMake, so the order is kept) and the source directory.
	/// </summary>
	public string Arguments
	{
		get
		{
			var sb = new StringBuilder();
			if (!string.IsNullOrEmpty(Generator))
				sb.Append("-G " + Quote(Generator));
			foreach (var v in CacheVariables ?? Enumerable.Empty<CMakeVariable>())
			{
				if (string.IsNullOrEmpty(v?.Name))
					continue;
				if (sb.Length > 0)
					sb.Append(' ');
				sb.Append(Quote("-D" + v.Name + "=" + (v.Value ?? "")));
			}
			string source = RelativeSourceDirectory ?? SourceDirectory;
			if (!string.IsNullOrEmpty(source))
			{
				if (sb.Length > 0)
					sb.Append(' ');
				sb.Append(Quote(source));
			}
			return sb.ToString();
		}
	}
}
