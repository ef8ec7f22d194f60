using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BSPEngine
{
	/// <summary>
	/// Writes the configuration files that the frameworks of a project describe.
	/// </summary>
	public partial class ConfigurationRefresher
	{
		/// <summary>
		/// Fragments of every framework are generated first (fragments with the same name add up),
		/// then each file whose condition holds is written under projectDir. Returns the paths of
		/// the files written.
		/// </summary>
		public static IEnumerable<string> GenerateConfigurationFiles(string projectDir, IEnumerable<EmbeddedFramework> frameworks, Dictionary<string, string> systemVariables, Dictionary<string, string> frameworkParameters)
		{
			frameworks = frameworks?.Where(f => f != null).ToArray() ?? new EmbeddedFramework[0];
			var fragments = new Dictionary<string, FragmentOutputContext>();
			foreach (var def in frameworks.SelectMany(f => f.GeneratedConfigurationFragments ?? new GeneratedConfigurationFile[0]))
			{
				if (def.Name == null || def.Condition?.IsTrue(systemVariables, frameworkParameters) == false)
					continue;
				if (!fragments.TryGetValue(def.Name, out var ctx))
					ctx = new FragmentOutputContext(systemVariables, frameworkParameters, fragments);
				ctx.ThisFragmentID = def.Name;
				ctx.UndefinedVariableValue = def.UndefinedVariableValue;
				foreach (var fragment in def.Contents ?? new GeneratedConfigurationFile.Fragment[0])
					fragment.Output(ctx);
				fragments[def.Name] = ctx;
			}

			var result = new List<string>();
			foreach (var def in frameworks.SelectMany(f => f.GeneratedConfigurationFiles ?? new GeneratedConfigurationFile[0]))
			{
				if (def.Name == null || def.Condition?.IsTrue(systemVariables, frameworkParameters) == false)
					continue;
				var ctx = new FragmentOutputContext(systemVariables, frameworkParameters, fragments) { UndefinedVariableValue = def.UndefinedVariableValue };
				foreach (var fragment in def.Contents ?? new GeneratedConfigurationFile.Fragment[0])
					fragment.Output(ctx);
				string path = Path.Combine(projectDir, def.Name);
				Directory.CreateDirectory(Path.GetDirectoryName(path));
				File.WriteAllLines(path, ctx.Lines);
				result.Add(path);
			}
			return result;
		}

		/// <summary>
		/// The overrides that keep a project portable when a text with $$NAME$$ references is
		/// written into it: each system variable (SYS:NAME) that holds a value is written as the
		/// build property $(NAME) instead of its value on this machine.
		/// </summary>
		public static Dictionary<string, string> GetEscapedVariables(Dictionary<string, string> variables)
		{
			var result = new Dictionary<string, string>();
			if (variables == null)
				return result;
			foreach (var kv in variables)
			{
				if (kv.Value == null || !kv.Key.StartsWith("SYS:"))
					continue;
				string name = kv.Key.Substring(4).Replace(':', '_');
				if (name.Length > 0)
					result[kv.Key] = "$(" + name + ")";
			}
			return result;
		}

		/// <summary>
		/// Starts a generated makefile fragment with a comment saying that it is regenerated, so
		/// edits made to it by hand are lost.
		/// </summary>
		public static void WriteGeneratedHeader(TextWriter writer)
		{
			writer.WriteLine("#This file is generated from the project settings and is overwritten when they change.");
			writer.WriteLine("#Do not edit it by hand.");
		}
	}
}
