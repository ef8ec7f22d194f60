/*
 * Holds settings for the static analyzer and turns them into compiler flags, with every analyzer
 * option preceded by its own -Xanalyzer argument.
 */
using System.Linq;
using MeldeTia.Tools;

namespace CppEngine
{
	public struct CodeAnalyzerSettings
	{
		public bool Enabled;
		public string[] SelectedAnalyzers;
		public string[] ExtraArguments;

		public bool Valid => Enabled && (SelectedAnalyzers?.Length ?? 0) > 0;

		public string[] AppendTo(string[] flags)
		{
			if(!Enabled)
				return flags;
			// Example: with checker core and no extra arguments, the input flags are followed by
			// -Xanalyzer, -analyzer-checker=core, -Xanalyzer, -analyzer-output=text.
			return flags
				.Concat(SelectedAnalyzers.EnsureNotNull().Select(a => "-analyzer-checker=" + a)
					.Concat(ExtraArguments.EnsureNotNull())
					.AppendSlow("-analyzer-output=text")
					.SelectMany(f => new[] { "-Xanalyzer", f })).ToArray();
		}
	}
}
